/*
 * Sets up a training session. It shows the clockwise, counter-clockwise and reversal counts, lets
 * the user change them through pickers, and opens a TrainPage after checking the helmet
 * connection. The constructor sizes the fonts from App.DeviceDPI and fills the labels from its
 * arguments. Changes to the pickers are saved through the App.Update* methods. The start button is
 * guarded twice: a static flag drops repeat taps for 1.5 seconds, and a one-slot semaphore lets
 * only one start run at a time. App.TrainPageShown stops any further start once a TrainPage is
 * open.
 */
using System;
using Xamarin.Forms;
using System.Threading;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;
using Plugin.BLE.Abstractions;

namespace TopSpinApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SetupPage : ContentPage
    {
        /// <summary>
        /// Allows one start-button run at a time; the finally block of startBtn_Clicked releases it
        /// on every path, including early returns.
        /// </summary>
        SemaphoreSlim mLock = new SemaphoreSlim(1);
        TrainPage trainPage;
        /// <summary>
        /// Static, so every SetupPage instance shares it. It is set when start is tapped and
        /// cleared by SetButtonFlag 1.5 seconds later.
        /// </summary>
        static bool buttonProcessing;
        public SetupPage(int cw, int rev, int ccw)
        {
            var help = new ToolbarItem
            {
                Text = "Help"
            };
            ToolbarItems.Add(help);
            CachedImage.FixedOnMeasureBehavior = false;

            InitializeComponent();
            CachedImage.FixedOnMeasureBehavior = false;

            help.Clicked += help_ClickedAsync;
            float deviceDPI = App.DeviceDPI;

            // At or below 520 DPI the sizes scale with density. For example, 440 DPI gives
            // captions of 440/22 = 20 and counts of 440/12 ≈ 36.7.
            if (deviceDPI > 520)
            {
                CCWSetsLbl.FontSize = 18;
                CWSetsLbl.FontSize = 18;
                REVLbl.FontSize = 18;
                ccwLabel.FontSize = 32;
                cwLabel.FontSize = 32;
                revLabel.FontSize = 32;
            }
            else
            {
                CCWSetsLbl.FontSize = deviceDPI / 22;
                CWSetsLbl.FontSize = deviceDPI / 22;
                REVLbl.FontSize = deviceDPI / 22;
                ccwLabel.FontSize = deviceDPI / 12;
                cwLabel.FontSize = deviceDPI / 12;
                revLabel.FontSize = deviceDPI / 12;
            }

            cwLabel.Text = cw.ToString();
            ccwLabel.Text = ccw.ToString();
            revLabel.Text = rev.ToString();
            // FirstRun is cleared, so only the first SetupPage built while connected shows this
            // alert.
            if (App.FirstRun && App.Connected)
            {
                App.FirstRun = false;
                Device.BeginInvokeOnMainThread(() =>
                {
                    DisplayAlert("Connected", "Connected to first device found.\n\nYou may begin your routine", "OK");
                });
            }

            // The handler is attached before SelectedIndex is set, so the assignment below can
            // raise switcher_Clicked. That writes the stored direction back into App.isCW and the
            // saved start direction.
            pickerSwitcher.SelectedIndexChanged += switcher_Clicked;

            if (App.ActiveUser.StartCW)
            {
                pickerSwitcher.SelectedIndex = 0;
            }
            else
            {
                pickerSwitcher.SelectedIndex = 1;
            }
        }

        protected override void OnAppearing()
        {
            App.ResetIdleTimer();
            base.OnAppearing();
        }

        /// <summary>
        /// Returning true consumes the hardware back button, so it does not leave this page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        async void startBtn_Clicked(object sender, EventArgs e)
        {
            if (buttonProcessing)
            {
                return;
            }
            buttonProcessing = true;
            // Runs SetButtonFlag once after 1 second plus 500 ms. It fires only once because the
            // callback returns false.
            Device.StartTimer(new TimeSpan(0, 0, 0, 1, 500), SetButtonFlag);
            try
            {
                // The wait sits inside the try, so the finally releases the lock on every exit
                // that follows.
                await mLock.WaitAsync();
                // A TrainPage is already open, so this tap does nothing more.
                if (App.TrainPageShown)
                {
                    return;
                }
                if (!App.Connected)
                {
                    Device.BeginInvokeOnMainThread(() =>
                        {
                            DisplayAlert("Connect to helmet", "Please connect to a helmet before beginning your routine", "OK");
                        });
                    App.NavigateToSettings();
                    return;
                }

                if (!App.BTSetupFinished)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert("Please wait", "The bluetooth device has not finished setting up, please wait a few seconds then try again", "OK");
                    });
                    return;
                }
                // Clears any TrainPage still on the modal or navigation stack before a new one is
                // pushed. The pop is not awaited.
                foreach (var mp in Navigation.ModalStack)
                {
                    if (mp.GetType() == typeof(TrainPage))
                    {
                        Navigation.PopModalAsync();
                    }
                }
                foreach (var np in Navigation.NavigationStack)
                {
                    if (np.GetType() == typeof(TrainPage))
                    {
                        Navigation.RemovePage(np);
                    }
                }
                // On Android, a failed RSSI read counts as a lost link. App.Connected is cleared
                // so the app no longer treats the helmet as connected.
                if (Device.RuntimePlatform == Device.Android)
                {
                    if (!(await App.ConnectedDevice.Device.UpdateRssiAsync()))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                            {
                                DisplayAlert("Connect to helmet", "The connection to the helmet has been lost, please reconnect", "OK");
                            });
                        App.Connected = false;
                        App.NavigateToSettings();
                        return;
                    }
                }
                // This check covers every platform. Unlike the RSSI branch, it leaves
                // App.Connected as it is.
                if (App.ConnectedDevice.Device.State != DeviceState.Connected)
                {
                    Device.BeginInvokeOnMainThread(() =>
                        {
                            DisplayAlert("Connect to helmet", "The connection to the helmet has been lost, please reconnect", "OK");
                        });
                    App.NavigateToSettings();
                    return;
                }
                // The label texts are parsed back to integers and passed in the order rev, cw,
                // ccw. The picker items must therefore be numeric, or Convert throws and the catch
                // below ends the tap.
                trainPage = new TrainPage(Convert.ToInt32(revLabel.Text), Convert.ToInt32(cwLabel.Text), Convert.ToInt32(ccwLabel.Text), false);
                // The state is checked again after the page is built. If it is Disconnected, the
                // page is dropped and App.Connected is cleared.
                if (App.ConnectedDevice.Device.State == DeviceState.Disconnected)
                {
                    Device.BeginInvokeOnMainThread(() =>
                        {
                            DisplayAlert("Connect to helmet", "The connection to the helmet has been lost, please reconnect", "OK");
                        });
                    App.Connected = false;
                    trainPage = null;
                    App.NavigateToSettings();
                    return;
                }
                // Android pushes the page itself. Other platforms wrap it in a NavigationPage so
                // the modal page has its own navigation bar.
                if (Device.RuntimePlatform == Device.Android)
                {

                    await Navigation.PushModalAsync(trainPage);
                }
                else
                {
                    await Navigation.PushModalAsync(new NavigationPage(trainPage));
                }
                // Set only after the push completes. From then on, the check at the top of this
                // method rejects further starts.
                App.TrainPageShown = true;
            }
            catch (Exception)
            {

                // Any exception ends the tap without a message; the finally still releases the
                // lock.
                return;
            }
            finally
            {
                mLock.Release();

            }

        }
        private void ccwButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Focusing the picker opens its selection list. The call is dispatched to the main
                // thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    ccwPicker.Focus();
                });
            }
            catch (Exception)
            {

            }

        }

        private void CalClick(object sender, EventArgs e)
        {
            // Routes through OnBackButtonPressed, which returns true on this page.
            SendBackButtonPressed();
        }

        private void revButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    revPicker.Focus();
                });
            }
            catch (Exception)
            {

            }

        }

        private void cwButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    cwPicker.Focus();
                });
            }
            catch (Exception)
            {

            }
        }
        private void cwPicker_Unfocused(object sender, FocusEventArgs e)
        {
            try
            {
                var picker = sender as Picker;
                // An index of -1 means nothing was chosen, so the labels and saved values stay as
                // they were.
                if (picker.SelectedIndex > -1)
                {
                    // Both the clockwise and counter-clockwise counts take the chosen value, so
                    // the two stay equal. The second save passes cwLabel.Text, which by then holds
                    // the same value as ccwLabel.
                    cwLabel.Text = picker.Items[picker.SelectedIndex];
                    App.UpdatePreferredCW(cwLabel.Text);
                    ccwLabel.Text = picker.Items[picker.SelectedIndex];
                    App.UpdatePreferredCCW(cwLabel.Text);
                }

            }
            catch (Exception)
            {

            }

        }

        private void revPicker_Unfocused(object sender, FocusEventArgs e)
        {
            try
            {
                var picker = sender as Picker;
                if (picker.SelectedIndex > -1)
                {
                    revLabel.Text = picker.Items[picker.SelectedIndex];
                    App.UpdatePreferredRevs(revLabel.Text);
                }

            }
            catch (Exception)
            {

            }
        }

        private void ccwPicker_Unfocused(object sender, FocusEventArgs e)
        {
            try
            {
                var picker = sender as Picker;
                if (picker.SelectedIndex > -1)
                {
                    // Mirrors cwPicker_Unfocused: choosing a counter-clockwise count sets the
                    // clockwise count to the same value, and both are saved.
                    ccwLabel.Text = picker.Items[picker.SelectedIndex];
                    App.UpdatePreferredCCW(ccwLabel.Text);
                    cwLabel.Text = picker.Items[picker.SelectedIndex];
                    App.UpdatePreferredCW(cwLabel.Text);
                }
            }
            catch (Exception)
            {

            }
        }
        void switcher_Clicked(object sender, EventArgs e)
        {
            // Index 0 means clockwise and index 1 counter-clockwise. Any other index leaves
            // App.isCW and the saved start direction unchanged.
            if (pickerSwitcher.SelectedIndex == 0)
            {
                App.isCW = true;
                App.UpdateStartDirection(true);
            }
            if (pickerSwitcher.SelectedIndex == 1)
            {
                App.isCW = false;
                App.UpdateStartDirection(false);

            }

        }
        /// <summary>
        /// Returning false stops the timer after this single run and re-enables the start button.
        /// </summary>
        static bool SetButtonFlag()
        {
            buttonProcessing = false;
            return false;
        }

        async void help_ClickedAsync(object sender, EventArgs e)
        {
            // The push is not awaited, so the handler returns before HelpPage is shown.
            Navigation.PushAsync(new HelpPage());
        }
    }
}
