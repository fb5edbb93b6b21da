/*
 * Exercises routine setup and training against the helmet driven through Start: pickers choose set
 * counts, revolutions and the starting direction, and spin commands feed revolutions in a
 * direction at an RPM. SetUp connects, configures the routine and waits for its countdown, so each
 * training test begins from the same running routine. Persistence of choices and of saved sessions
 * is checked by reopening a Start on the same Home with ConnectRemembered.
 */
using Xunit;

namespace Tests
{
    // Job 2: set up a routine; job 3: train it; job 9: a connection lost during it.
    public class TrainingTests
    {
        [Fact]
        public void RoutineChoicesAreKeptForTheNextStart()
        {
            string home;
            using (var app = new Start())
            {
                // Home is read while the first instance is open so the second can reuse the same
                // stored state after the first is disposed.
                home = app.Home;
                app.Connect();
                // The counterclockwise image opens a picker offering 1 to 3 sets.
                Assert.Contains("choose: 1 | 2 | 3", app.Do("tap topspin_ccw.png"));
                app.Do("pick ccwPicker 3");
                app.Do("tap topspin_rev.png");
                app.Do("pick revPicker 20");
                var screen = app.Do("pick pickerSwitcher Start Clockwise");
                // Picking the starting direction returns the whole settings row, which must show
                // the chosen 3 sets, 20 revolutions and the clockwise start image.
                Assert.Contains("3 | Image: topspin_cw.png (tap) | 20 | Image: topspin_rev.png (tap) | 3", screen);
            }
            using (var app = new Start(home))
            {
                var screen = app.ConnectRemembered();
                Assert.Contains("3 | Image: topspin_cw.png (tap) | 20 | Image: topspin_rev.png (tap) | 3", screen);
                Assert.Contains("Picker pickerSwitcher: Start Clockwise", screen);
            }
        }

        // One clockwise and one counter-clockwise set of 10 revolutions, starting clockwise.
        static void SetUp(Start app)
        {
            app.Connect();
            app.Do("tap topspin_cw.png");
            app.Do("pick cwPicker 1");
            app.Do("tap topspin_rev.png");
            app.Do("pick revPicker 10");
            app.Do("pick pickerSwitcher Start Clockwise");
            app.Do("tap startBtn");
            // Waiting for the countdown at 10 means the routine has started and no revolutions are
            // counted yet.
            app.WaitFor("To Go\n10");
        }

        [Fact]
        public void TrainsARoutineAndSavesItsSession()
        {
            string home;
            using (var app = new Start())
            {
                home = app.Home;
                SetUp(app);
                app.Do("spin cw 300 4");
                // Four of the ten revolutions leave six to go; the peak shown is the highest RPM
                // so far.
                var screen = app.WaitFor("To Go\n6");
                Assert.Contains("Peak | 300", screen);
                app.Do("spin cw 300 6");
                // The remaining six finish the clockwise set, which plays a sound and names
                // counterclockwise as the next direction.
                screen = app.WaitFor("Alert: Set finished");
                Assert.Contains("Peak RPM: 300", screen);
                Assert.Contains("Direction of next set: CCW", screen);
                Assert.Contains("(sound played", app.Output);
                app.Do("answer Start new set");
                app.Do("spin ccw 200 10");
                // The single counterclockwise set ends the session, whose peak is the higher of
                // the two sets' RPMs.
                screen = app.WaitFor("Session finished");
                Assert.Contains("Peak Session RPM: 300", screen);
                screen = app.Do("tap View Session");
                Assert.Contains("Session #1", screen);
                Assert.Contains("CW | 300", screen);
                Assert.Contains("CCW | 200", screen);
            }
            using (var app = new Start(home))
            {
                app.ConnectRemembered();
                Assert.Contains("Session #1", app.Do("tap Stats"));
            }
        }

        [Fact]
        public void WrongDirectionIsNotCountedAndEndingTheSessionStopsTheHelmet()
        {
            using (var app = new Start())
            {
                SetUp(app);
                // Spinning counterclockwise during a clockwise set raises a warning and leaves the
                // count at 10.
                app.Do("spin ccw 300 3");
                var screen = app.WaitFor("You are spinning in the wrong direction for the current set");
                Assert.Contains("To Go\n10", screen);
                app.Do("answer OK");
                app.Do("tap Close");
                app.WaitFor("Alert: End Session");
                // Declining the end-session prompt keeps the routine running; back raises the same
                // prompt, and accepting it returns to the start button.
                screen = app.Do("answer No");
                Assert.Contains("To Go", screen);
                app.Do("back");
                app.WaitFor("Alert: End Session");
                app.Do("answer Yes");
                screen = app.WaitFor("Start_Routine_Button.png");
                Assert.DoesNotContain("To Go", screen);
                // Once the session has ended, further spins are rejected as the routine has not
                // been started.
                Assert.Contains("not been started", app.Do("spin cw 300 3"));
            }
        }

        [Fact]
        public void RoutineGoesOnWhereItWasAfterTheHelmetReconnects()
        {
            using (var app = new Start())
            {
                SetUp(app);
                // The first start is ended straight away so the second start checks that a fresh
                // routine begins again from 10.
                app.Do("back");
                app.WaitFor("Alert: End Session");
                app.Do("answer Yes");
                app.WaitFor("Start_Routine_Button.png");
                app.Do("tap startBtn");
                app.WaitFor("To Go\n10");
                app.Do("spin cw 300 4");
                app.WaitFor("To Go\n6");
                // Dropping the helmet with that id mid-set shows a reconnect message; WaitUntil
                // waits for it to clear before the screen is read.
                app.Do("helmet off 0A-0B");
                app.WaitFor("Loading: Reconnection in progress. . .");
                app.Do("helmet on 0A-0B");
                var screen = app.WaitUntil(s => !s.Contains("Loading:"));
                // After reconnecting, the countdown resumes at six rather than restarting the set.
                Assert.Contains("To Go\n6", screen);
                app.Do("spin cw 300 6");
                app.WaitFor("Alert: Set finished");
                app.Do("answer Start new set");
                app.Do("spin ccw 300 10");
                // The counterclockwise set after reconnection must not bring up a direction alert,
                // and the session must still be listed.
                Assert.DoesNotContain("Alert: Direction", app.WaitFor("Session finished"));
                app.Do("back");
                Assert.Contains("Session #1", app.Do("tap Stats"));
            }
        }
    }
}
