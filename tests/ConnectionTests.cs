/*
 * Drives the app as a user would, through Start, which runs it in its own process and home folder,
 * types commands and reads back the screen text. Typed "helmet" commands switch the simulated
 * helmets on and off. Each test waits for the texts the app shows while connecting, scanning,
 * reading the battery and losing the link, and checks which tab is selected; the selected tab is
 * the one in brackets. Each Start is a fresh process, so helmets switched on in one run do not
 * exist in the next; only the home folder, and what the app stored there, carries over.
 */
using Xunit;

namespace Tests
{
    // Job 1: connect to a helmet; job 8: its battery; job 9: keep the connection.
    public class ConnectionTests
    {
        [Fact]
        public void ConnectsToTheFirstHelmetFoundThenToTheRememberedOne()
        {
            // Kept so that the second start reuses the first run's folder and sees what that run
            // stored.
            string home;
            using (var app = new Start())
            {
                home = app.Home;
                app.WaitFor("Please press button on helmet");
                // The trailing 80 sets the helmet's battery percent; the app lists serial 0A-0B as
                // "TopSpin - 0A-0B".
                app.Do("helmet on 0A-0B 80");
                var screen = app.WaitFor("Connected to first device found");
                Assert.Contains("Tabs: Stats | [Train] | Settings", screen);
            }
            // The new process has no helmets on, so ConnectRemembered switches 0A-0B on again and
            // waits for the remembered-helmet alert.
            using (var app = new Start(home))
            {
                Assert.Contains("Alert: Device found", app.ConnectRemembered());
            }
        }

        [Fact]
        public void RememberedHelmetAbsentOffersTheOnesFound()
        {
            // Writes user data at schema version 5 into a fresh folder, naming 0A-0B as the paired
            // helmet. Only 1C-2D is switched on after that, so the remembered helmet is never
            // found.
            var home = Start.Stored(5, new TopSpinApp.UserData { Name = "0", PairedDeviceName = "TopSpin - 0A-0B", DeviceGUID = "" });
            using (var app = new Start(home))
            {
                app.Do("helmet on 1C-2D");
                var screen = app.WaitFor("Alert: New Device");
                Assert.Contains("Tabs: Stats | Train | [Settings]", screen);
                Assert.Contains("- TopSpin - 1C-2D", screen);
                app.Do("answer OK");
                app.Do("tap TopSpin - 1C-2D");
                screen = app.WaitFor("Connected to new device successfully");
                Assert.Contains("[Train]", screen);
            }
        }

        [Fact]
        public void NoHelmetSkipOpensSettingsAndARoutineAsksForOne()
        {
            using (var app = new Start())
            {
                // Right after start the Skip button is not shown yet; it appears later, so WaitFor
                // polls for it.
                Assert.DoesNotContain("[Skip]", app.Do("show"));
                app.WaitFor("[Skip]");
                var screen = app.Do("tap Skip");
                Assert.Contains("Tabs: Stats | Train | [Settings]", screen);
                Assert.Contains("Device not connected", screen);
                app.Do("tap Train");
                // Starting a routine with no helmet connected gives the message and moves the user
                // to the Settings tab.
                screen = app.Do("tap startBtn");
                Assert.Contains("Please connect to a helmet before beginning your routine", screen);
                Assert.Contains("[Settings]", screen);
            }
        }

        [Fact]
        public void RescanListsTheHelmetsAndConnectsTheOneTapped()
        {
            using (var app = new Start())
            {
                app.Connect();
                app.Do("helmet on 1C-2D");
                app.Do("tap Settings");
                app.Do("tap Disconnect and Rescan Devices");
                app.WaitFor("Scanning for devices");
                // The two helmets may be discovered in either order, so the condition waits until
                // both are listed rather than for one text.
                app.WaitUntil(s => s.Contains("- TopSpin - 1C-2D") && s.Contains("- TopSpin - 0A-0B"));
                app.Do("tap TopSpin - 1C-2D");
                app.WaitFor("Connected to new device successfully");
                app.Do("answer OK");
                app.Do("tap Settings");
                app.WaitFor("Connected to: TopSpin - 1C-2D");
                // a scan that connects no helmet ends, after 30 s, on "not connected"
                app.Do("tap Disconnect and Rescan Devices");
                // The longer limit covers the 30 s scan plus the time spent polling the screen.
                app.WaitFor("Device not connected", 60);
            }
        }

        [Fact]
        public void SettingsShowsTheHelmetsBattery()
        {
            using (var app = new Start())
            {
                app.Connect();
                app.Do("tap Settings");
                // The 80% is the battery level Connect switched the helmet on with; the expected
                // text has two spaces before "Battery".
                app.WaitFor("Connected to: TopSpin - 0A-0B  Battery: 80%");
            }
        }

        [Fact]
        public void LostConnectionReconnectsWhenTheUserSaysYes()
        {
            using (var app = new Start())
            {
                app.Connect();
                app.Do("helmet off 0A-0B");
                app.WaitFor("Connection lost. Would you like to reconnect to the device?");
                // The screen returned for the answer already shows the loading message, because
                // the helmet is still off.
                var screen = app.Do("answer Yes");
                Assert.Contains("Loading: Reconnection in progress. . .", screen);
                // The same serial in the same run keeps its 80% battery, and the reconnection can
                // now finish.
                app.Do("helmet on 0A-0B");
                // Loading ends when the reconnection is done, and the Train tab is selected after
                // that.
                screen = app.WaitUntil(s => !s.Contains("Loading:"));
                Assert.Contains("[Train]", screen);
                app.Do("tap Settings");
                app.WaitFor("Connected to: TopSpin - 0A-0B");
            }
        }

        [Fact]
        public void LostConnectionDisconnectsWhenTheUserSaysNo()
        {
            using (var app = new Start())
            {
                app.Connect();
                app.Do("helmet off 0A-0B");
                app.WaitFor("Connection lost. Would you like to reconnect to the device?");
                app.Do("answer No");
                var screen = app.WaitFor("Alert: Disconnected");
                Assert.Contains("[Settings]", screen);
                Assert.Contains("Device not connected", screen);
                // After No, the helmet that was connected is no longer listed.
                Assert.DoesNotContain("- TopSpin - 0A-0B", screen);
            }
        }
    }
}
