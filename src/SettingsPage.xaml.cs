/*
 * Settings page that lists Bluetooth LE devices from the shared App.DeviceList, lets the user pick
 * one to connect to, and keeps the connectedDevice label showing connection state and battery
 * level. Picking an item runs DeviceSelectedAsync, which starts DoConnection on a background task;
 * DoConnection tries App.ConnectNewDevice twice, then either drops the entry or reports success
 * and fetches the battery level. The rescan button disconnects, clears the list and starts a scan
 * while ChangeText runs ScanText on a one-second timer for 30 seconds to animate dots. The static
 * bd, the connectText flag and the static scanText/scanCounter are shared by these paths, and the
 * App events ConnEvent and BattLvlEvent redraw the label from App state on the main thread.
 */
using System;
using Xamarin.Forms;
using Plugin.BLE;
using Xamarin.Forms.Xaml;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Extensions;
using Plugin.BLE.Abstractions;

namespace TopSpinApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Device last chosen here or taken from App.ConnectedDevice; being static, it is shared by
        /// every instance of the page.
        /// </summary>
        private static BTListData bd;
        /// <summary>
        /// Device object of the latest selection, captured in DeviceSelectedAsync.
        /// </summary>
        private static IDevice devCon;
        /// <summary>
        /// Copied from App.DeviceDPI and used only to scale the status label's font.
        /// </summary>
        float dpi;

        /// <summary>
        /// True while DoConnection owns the status label; the other handlers write to the label
        /// only when it is false, so the "connecting" text stays up.
        /// </summary>
        bool connectText;

        /// <summary>
        /// Built in code rather than XAML and placed into the page's grid by the constructor.
        /// </summary>
        Button btSearchBtn = new Button();

        public SettingsPage()
        {
            var helpButton = new ToolbarItem
            {
                Text = "Help"
            };

            this.ToolbarItems.Add(helpButton);
            

            // Must run before btList, connectedDevice or stackMain are touched, since those are
            // named elements created by the XAML.
            InitializeComponent();

            helpButton.Clicked += help_ClickedAsync;

            btList.ItemSelected += DeviceSelectedAsync;
            // The list shows the shared App.DeviceList directly, so clearing it during a scan or
            // removing a failed device changes what is on screen.
            btList.ItemsSource = App.DeviceList;
            dpi = App.DeviceDPI;

            // Font grows with screen density, e.g. 380 dpi gives a size of 20.
            connectedDevice.FontSize = dpi / 19;

            if (App.ConnectedDeviceName != null)
            {
                connectedDevice.Text = "Connected to: " + App.ConnectedDeviceName;
            }
            else
            {
                connectedDevice.Text = " Device not connected";
            }

            if (Device.RuntimePlatform == Device.Android)
            {
                btSearchBtn.BackgroundColor = Color.FromHex("#9E9E9E");
            }

            btSearchBtn.Text = "Disconnect and Rescan Devices";
            btSearchBtn.Clicked += btSearchBtn_Clicked;
            // End alignment without expansion keeps the button at the bottom of its row instead of
            // stretching it.
            var layoutOptions = new LayoutOptions();
            layoutOptions.Alignment = LayoutAlignment.End;
            layoutOptions.Expands = false;

            btSearchBtn.VerticalOptions = layoutOptions;
            // The first child of stackMain is cast to Grid, and the button goes into row 3 of that
            // grid.
            Grid.SetRow(btSearchBtn, 3);
            (stackMain.Children[0] as Grid).Children.Add(btSearchBtn);

            App.ConnEvent += ConnEvent;
            App.BatteryLevelUpdate += BattLvlEvent;
        }

		/// <summary>
		/// App.Connected is cleared before the disconnect is awaited, so handlers that check it
		/// show "not connected" straight away; the scan is then started in the background and not
		/// awaited.
		/// </summary>
		async void btSearchBtn_Clicked(object sender, EventArgs e)
		{
			App.Connected = false;

            await App.DisconnectDevices();

            Task.Run(async () => { ScanDevices(); });
        }

        /// <summary>
        /// Turns off auto-connect, writes the first "Scanning" text and awaits the list clear on
        /// the main thread, so the list is empty before the scan and the dot animation start side
        /// by side. Returns true without waiting for either of them.
        /// </summary>
        private async Task<bool> ScanDevices()
        {
            App.PerformAutoConnect = false;

            Device.BeginInvokeOnMainThread(() => 
            {
                connectedDevice.Text = "Scanning for devices .";
            });

            await Device.InvokeOnMainThreadAsync(() => App.DeviceList.Clear());

            Task.Run(async () => { App.ScanForDevices(); });

            Task.Run(async () => { ChangeText(); });

            return true;
        }

        /// <summary>
        /// Cycles 1, 2, 0 to choose the next dot step. It starts at 1 because ScanDevices has
        /// already written "Scanning for devices .", so the first tick only appends a dot.
        /// </summary>
        static int scanCounter = 1;
        static bool scanText = true;

        /// <summary>
        /// Timer callback for Device.StartTimer: returning false stops the timer, which happens on
        /// the first tick after ChangeText clears scanText. Trace: "Scanning for devices ."
        /// (counter 1) becomes "… . ." (2), then "… . . ." (0), then is reset to "Scanning for
        /// devices." (1).
        /// </summary>
        public bool ScanText()
        {
            if(scanText == false)
            {
                return false;
            }
            Task.Delay(100);

            Device.BeginInvokeOnMainThread(() =>
            {
                if (scanCounter == 0)
                {
                    connectedDevice.Text = "Scanning for devices.";
                    scanCounter++;
                }
                else if(scanCounter == 1)
                {
                    connectedDevice.Text = connectedDevice.Text + " .";
                    scanCounter++;
                }
                else if (scanCounter == 2)
                {
                    connectedDevice.Text = connectedDevice.Text + " .";
                    scanCounter = 0;
                }
            });

            return scanText;
        }

        /// <summary>
        /// Starts the one-second dot timer, waits 30 seconds, then clears scanText so the next tick
        /// stops the timer. It returns false on both the normal and the exception path.
        /// </summary>
        private async Task<bool> ChangeText()
        {
            try
            {
                scanText = true;

                Task.Run(async () => { Device.StartTimer(new TimeSpan(0, 0, 0, 1), ScanText); });

                await Task.Delay(30000);

                scanText = false;
                // Reset so that the next scan again begins by appending a dot to the text
                // ScanDevices writes.
                scanCounter = 1;

                Device.BeginInvokeOnMainThread(() =>
                {
                    // Restores the idle text only when no connection attempt holds the label and
                    // nothing connected during the scan.
                    if(connectText == false && App.Connected == false)
                    {
                        connectedDevice.Text = " Device not connected";
                    }
                   
                });
            }
            catch (Exception ex)
            {
                return false;
            }


            return false;
        }

        

        protected override void OnAppearing()
        {
            base.OnAppearing();

            Device.BeginInvokeOnMainThread(() =>
            {


                try
                {
                    // The alert is shown once; clearing the flag keeps it from coming back on
                    // later visits.
                    if (App.LastDeviceNotFound)
                    {
                        DisplayAlert("New Device", "The last helmet you used was not found, but the devices listed here are available. Select the helmet you would like to use", "OK");
                        App.LastDeviceNotFound = false;
                    }

                    // The checks are ordered so that each null test short-circuits before the next
                    // property is read; any failing check shows "not connected" and leaves bd
                    // unchanged.
                    if(App.ConnectedDevice == null || App.ConnectedDevice.Device == null || App.ConnectedDevice.Device.State == Plugin.BLE.Abstractions.DeviceState.Disconnected || App.Connected == false)
                    {
                        connectedDevice.Text = " Device not connected";
                        return;
                    }
                    App.ResetIdleTimer();
                    connectedDevice.HorizontalTextAlignment = TextAlignment.Center;
                    // Adopts App.ConnectedDevice when bd is unset, or when bd is stale because its
                    // Device or DisplayName is missing.
                    if (bd == null && App.ConnectedDevice != null)
                    {
                        bd = App.ConnectedDevice;
                    }
                    else if(bd != null)
                    {
                        if(bd.Device == null || bd.DisplayName == null)
                        {
                            if(App.ConnectedDevice != null)
                            {
                                bd = App.ConnectedDevice;
                            }
                        }
                    }

                    if(App.Connected == false && connectText == false)
                    {
                        connectedDevice.Text = " Device not connected";
                    }

                    // A positive battery level shows the percentage and zero shows "Retrieving"; a
                    // negative value leaves the text as it is. While connectText is true, both
                    // branches are skipped.
                    if (bd != null && bd.DisplayName != null && bd.Device != null && connectText == false && App.BatteryLevel > 0)
                    {
                        connectedDevice.Text = " Connected to: " + bd.DisplayName + "\n Battery: " + App.BatteryLevel + "%";
                    }
                    else if(bd != null && bd.DisplayName != null && connectText == false && App.BatteryLevel == 0)
                    {
                        connectedDevice.Text = " Connected to: " + bd.DisplayName + "\n Retrieving battery level. . .";
                    }
                }

                catch (Exception ex)
                {
                    connectedDevice.Text = " Device not connected";
                }

                    
            });
            
        }

        protected override void OnDisappearing()
        {
            
            base.OnDisappearing();

        }


        /// <summary>
        /// Returning true consumes the hardware back button, so it does not navigate away from this
        /// page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// ItemSelected fires again when SelectedItem is set back to null below, and the null check
        /// turns that second call into a no-op.
        /// </summary>
        private async void DeviceSelectedAsync(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                if (btList.SelectedItem != null)
                {
                    App.Connected = false;
                    // Stops the scan animation at its next timer tick so it does not overwrite the
                    // connection messages.
                    scanText = false;

                    
                    bd = e.SelectedItem as BTListData;
                    devCon = bd.Device;

                    // DoConnection reads the static bd set just above and is not awaited, so the
                    // handler returns at once.
                    Task.Run(async () => { DoConnection(); });

                    // Clearing the selection lets the user pick the same entry again later.
                    btList.SelectedItem = null;
                }
            }
            catch (DeviceConnectionException ex)
            {
                btList.SelectedItem = null;
            }
            catch (Exception ex)
            {
                btList.SelectedItem = null;
            }
        }

        /// <summary>
        /// Runs off the UI thread and posts every label and alert change to the main thread.
        /// </summary>
        private async void DoConnection()
        {
            try
            {
                // A local copy keeps this attempt on its own device even if another selection
                // replaces the static bd meanwhile.
                BTListData bd = SettingsPage.bd;
                connectText = true;

                Device.BeginInvokeOnMainThread(() =>
                {
                    connectedDevice.Text = " Please wait, connecting. . . ";
                });
                
                // Zeroing the level makes event handlers show "Retrieving" rather than a reading
                // from the previous device.
                App.BatteryLevel = 0;

                bool conn = await App.ConnectNewDevice(bd, false);

                if (conn == false)
                {
                    // One retry; after a second failure the entry is removed from the list and the
                    // label is released by clearing connectText.
                    conn = await App.ConnectNewDevice(bd, false);
                    
                    if(conn == false)
                    {
                        await Device.InvokeOnMainThreadAsync(() => App.DeviceList.Remove(bd));
                        connectText = false;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            DisplayAlert("Connection failed", "Unable to connect to the selected device.\n\nMake sure the helmet is on and try to connect again.", "OK");
                            connectedDevice.Text = " Device not connected";
                        });
                        
                        return;
                    }
                }

                // Set before the UI updates, so handlers that fall back to App.ConnectedDevice see
                // the new device.
                App.ConnectedDevice = bd;

                Device.BeginInvokeOnMainThread(() =>
                {
                    App.UpdatePairedDevice(bd.DisplayName);
                    DisplayAlert("Connected", "Connected to new device successfully.\n\nYou may begin your routine", "OK");
                    App.SetTabPage(1);
                });

                Device.BeginInvokeOnMainThread(async () =>
                {
                    connectedDevice.Text = " Connected to: " + bd.DisplayName + "\n Retrieving battery level. . .";

                    int batteryLevel = 0;

                    // A level already reported through App since the reset above is reused;
                    // otherwise it is read once now.
                    if(App.BatteryLevel > 0)
                    {
                        batteryLevel = App.BatteryLevel;
                    }
                    else
                    {
                        batteryLevel = await App.ReadBatteryLevel();
                    }

                    
                    // A zero reading triggers a second try through CheckBattLvl, and connectText
                    // is cleared only after that try finishes.
                    if(batteryLevel == 0)
                    {
                        await Task.Run(async () =>
                        {
                            await CheckBattLvl();
                        
                            connectText = false;
                        });
                    }
                    else
                    {
                        connectedDevice.Text = " Connected to: " + bd.DisplayName + "\n Battery: " + batteryLevel + "%";
                        connectText = false;
                    }
                   
                });
               
                
            }
            catch(Exception ex)
            {
                connectText = false;
                Device.BeginInvokeOnMainThread(() => connectedDevice.Text = " Device not connected");
            }
        }

        /// <summary>
        /// Waits 3 seconds, reads the level once and shows it, even if it is still 0. The text uses
        /// the static bd, not DoConnection's local copy. Always returns true.
        /// </summary>
        private async Task<bool> CheckBattLvl ()
        {
            await Task.Delay(3000);
            int batteryLevel = await App.ReadBatteryLevel();

            Device.BeginInvokeOnMainThread(() =>
            {
                connectedDevice.Text = " Connected to: " + bd.DisplayName + "\n Battery: " + batteryLevel + "%";
            });

            return true;

        }

        /// <summary>
        /// Asks whether to connect to a new device; on "Yes" it starts DoConnection again with the
        /// current static bd.
        /// </summary>
        private void ShowAlert()
        {
            try
            {
                Device.BeginInvokeOnMainThread(async() =>
                {
                    if (await DisplayAlert("New device?", "Would you like to connect to a new device?", "Yes", "No"))
                    {

                        Task.Run(async () => { DoConnection(); });

                    }
                });
            }
            catch (Exception ex)
            {

            }
        }

		/// <summary>
		/// Pushes HelpPage onto the navigation stack with a visible navigation bar and back button.
		/// </summary>
		async void help_ClickedAsync(object sender, EventArgs e)
		{
			var helpPage = new HelpPage();

            NavigationPage.SetHasNavigationBar(helpPage, true);
            NavigationPage.SetBackButtonTitle(helpPage, "Help");
            NavigationPage.SetHasBackButton(helpPage, true);

			await Navigation.PushAsync(helpPage);

		}

        /// <summary>
        /// Handler for App.ConnEvent. It first clears connectText so the label updates below are
        /// allowed, then adopts App.ConnectedDevice into bd the same way OnAppearing does.
        /// </summary>
        public void ConnEvent(EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    connectText = false;

                    if (bd == null && App.ConnectedDevice != null)
                    {
                        bd = App.ConnectedDevice;
                    }
                    else if (bd != null)
                    {
                        if (bd.Device == null || bd.DisplayName == null)
                        {
                            if (App.ConnectedDevice != null)
                            {
                                bd = App.ConnectedDevice;
                            }
                        }
                    }

                    if (bd != null && bd.DisplayName != null && connectText == false && App.BatteryLevel > 0)
                    {
                        connectedDevice.Text = " Connected to: " + bd.DisplayName + "\n Battery: " + App.BatteryLevel + "%";
                    }
                    else if (bd != null && bd.DisplayName != null && connectText == false && App.BatteryLevel == 0)
                    {
                        connectedDevice.Text = " Connected to: " + bd.DisplayName + "\n Retrieving battery level. . .";
                    }

                    // The "Device found" alert is shown only for a connection that was not a
                    // reconnection. A reconnection instead clears its flag, sets
                    // SubtractReconnectTimer and calls ReconnectionDone. Both paths then switch to
                    // tab 1.
                    if (App.ReconnectionInProgress == false)
                    {
                        DisplayAlert("Device found", "Found last helmet used and successfully connected.\n\nYou may begin your routine.", "OK");
                    }
                    else
                    {
                        App.ReconnectionInProgress = false;
                        App.SubtractReconnectTimer = true;
                        App.ReconnectionDone();
                    }

                    App.SetTabPage(1);
                }
                catch
                {

                }
            });
        }


        /// <summary>
        /// Handler for App.BatteryLevelUpdate; it redraws the label from App state using the same
        /// rules as OnAppearing.
        /// </summary>
        public void BattLvlEvent(EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // If App.ConnectedDevice or its Device is null, this read throws, and the
                    // catch below shows the same "not connected" text.
                    if(App.Connected == false || App.ConnectedDevice.Device.State == DeviceState.Disconnected)
                    {
                        connectedDevice.Text = " Device not connected";
                        return;
                    }

                    if (bd == null && App.ConnectedDevice != null)
                    {
                        bd = App.ConnectedDevice;
                    }
                    else if (bd != null)
                    {
                        if (bd.Device == null || bd.DisplayName == null)
                        {
                            if (App.ConnectedDevice != null)
                            {
                                bd = App.ConnectedDevice;
                            }
                        }
                    }

                    if (bd != null && bd.DisplayName != null && connectText == false && App.BatteryLevel > 0)
                    {
                        connectedDevice.Text = " Connected to: " + bd.DisplayName + "\n Battery: " + App.BatteryLevel + "%";
                    }
                    else if (bd != null && bd.DisplayName != null && connectText == false && App.BatteryLevel == 0)
                    {
                        connectedDevice.Text = " Connected to: " + bd.DisplayName + "\n Retrieving battery level. . .";
                    }
                }
                catch
                {
                    connectedDevice.Text = " Device not connected";
                }
            });
        }
    }
}
