/*
 * Shows a connecting splash page. The constructor sizes its text from the device DPI, starts a
 * pulsing fade loop and, after seven seconds, reveals a skip button and runs a one-time Bluetooth
 * check. The fade loop stops when App._connectSplashShown is false or skip is pressed; skip also
 * sets App.SkipClicked and launches the main application. On Android with Bluetooth off, the check
 * starts an eight-second poll that repeats until App.CheckBTState reports on, then calls
 * App.ScanForDevices once.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TopSpinApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectionSplash : ContentPage
    {
        private bool toAnimate = true;
        public ConnectionSplash()
        {
            // init
            NavigationPage.SetBackButtonTitle(this, "");
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
            this.Padding = new Thickness(10, Device.OnPlatform(20, 0, 0), 10, 5);

            InitializeComponent();
            float dpi = App.DeviceDPI;
            // Float division scales text with DPI: at 240 DPI the top text gets 20 and the bottom
            // text about 17.1.
            toptext.FontSize = dpi / 12;
            bottomtext.FontSize = dpi / 14;



            Device.StartTimer(TimeSpan.FromSeconds(7), CheckBLEState);
            // Starting transparent makes the first fade run from 0 to 1.
            fader.Opacity = 0;

            animate();
            // This is not awaited, so the constructor returns at once and the button appears about
            // seven seconds later.
            DelayActionAsync(7000, () => ShowSkipButton());
        }

        public async Task DelayActionAsync(int delay, Action action)
        {
            await Task.Delay(delay);
            action.Invoke();
        }

        public void ShowSkipButton()
        {
            try
            {
                skipBtn.IsVisible = true;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Launch MainApplication
        /// </summary>
        void Button_Clicked(System.Object sender, System.EventArgs e)
        {
            try
            {
                toAnimate = false;
                App.SkipClicked = true;
                App.LaunchMainApplication();
            }
            catch (Exception)
            {
            }
        }


        private async void animate()
        {
            try
            {
                if (!App._connectSplashShown)
                {
                    toAnimate = false;
                }

                // Skip also clears toAnimate. The flag is only rechecked after a full four-second
                // cycle, so the fade stops at the end of the current cycle.
                while (toAnimate)
                {
                    await fader.FadeTo(1, 2000);
                    await fader.FadeTo(0, 2000);
                    if (!App._connectSplashShown)
                    {
                        toAnimate = false;
                    }
                }
            }
            catch (Exception)
            {

            }
        }



        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// Check if BT is currently turned On
        /// </summary>

        private bool CheckBLEState()
        {
            try
            {
                if (App.IsBLEOn)
                { //if it's on, close this timer
                    // Returning false from a Device.StartTimer callback stops that timer, so every
                    // path here runs only once.
                    return false;
                }
                if (!App.IsBLEOn && Device.RuntimePlatform == Device.Android)
                {
                    Device.StartTimer(TimeSpan.FromSeconds(8), CheckBLETimer);
                    return false;
                }

                return false;

            }
            catch (Exception)
            {
                return false;
            }
        }
        private bool CheckBLETimer()
        {
            try
            {
                // Returning true keeps the eight-second poll going until Bluetooth is on; an
                // exception stops it.
                if (App.CheckBTState())

                {
                    //if it's on, scan for devices and close this timer
                    App.ScanForDevices();
                    return false;
                }
                else { return true; }
            }
            catch (Exception)
            {
                return false;
            }

        }
    }
}
