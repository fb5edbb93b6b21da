/*
 * Runs one training session of alternating clockwise and counter-clockwise sets, driven by two BLE
 * characteristic notifications: one reports spin direction, the other reports RPM. The constructor
 * seeds the counters either from its arguments or from App's CurrentSession when resuming,
 * subscribes to the characteristics through SetupBT, and calls StartNewSet. ReceiveDirectionChange
 * sets incDir when the reported direction equals shouldGo, and ReceiveRPMValue counts readings
 * only while incDir is true. The first counted reading starts the stopwatch and the TimerTick
 * loop, each reading lowers remainingRevs, and reaching zero calls EndSet, which saves a
 * StatsData, flips the direction and hands off to ShowStats. Counter and direction changes are
 * copied into CurrentSession so a resumed page can rebuild its state, and every close path goes
 * through TerminatePage to detach the handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Reflection;
using Plugin.BLE.Abstractions.Contracts;
using static TopSpinApp.App;
using Acr.UserDialogs;
using System.IO;

namespace TopSpinApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrainPage : ContentPage
    {
        /// <summary>
        /// Record for the set that just finished, filled in EndSet and passed to
        /// App.SaveSessionData.
        /// </summary>
        StatsData sD;

        /// <summary>
        /// Indexes into App.Characteristics: slot 0 is the RPM characteristic and slot 1 is the
        /// direction characteristic.
        /// </summary>
        readonly int RPM = 0;
        readonly int Direction = 1;

        /// <summary>
        /// Number of sets saved since the page last terminated; when it is above zero,
        /// TerminatePage advances App.CurrentSessionNumber, so a session with no saved sets keeps
        /// its number.
        /// </summary>
        int saveCount;
        /// <summary>
        /// Sets still to do in each direction, next to the totals; progress labels show total minus
        /// remaining plus one, so 5 sets with 3 remaining reads "3/5".
        /// </summary>
        int cwRemaining;
        int ccwRemaining;
        int cwSetAmount;
        int ccwSetAmount;
        /// <summary>
        /// Counts down by one per accepted RPM notification, starting from revAmount; reaching zero
        /// ends the set.
        /// </summary>
        int remainingRevs;
        int revAmount;

        /// <summary>
        /// Every accepted RPM reading of the current set; it is averaged in EndSet, cleared in
        /// StartNewSet, and its Count is polled by DoNeedleCheck.
        /// </summary>
        List<int> rpmStore = new List<int>();

        /// <summary>
        /// Direction of the set in progress, used by StartNewSet to choose which progress label and
        /// image to highlight.
        /// </summary>
        bool isCW;
        bool isCCW;
        /// <summary>
        /// True while the last direction notification matched shouldGo; RPM readings are only
        /// counted while this holds.
        /// </summary>
        bool incDir;
        /// <summary>
        /// Expected direction code, 1 for clockwise and 0 for counter-clockwise, compared with byte
        /// 0 of the direction characteristic.
        /// </summary>
        int shouldGo;
        /// <summary>
        /// Set when resuming so StartNewSet keeps the restored remainingRevs instead of resetting
        /// it to revAmount.
        /// </summary>
        bool skipNewSetOnce;
        /// <summary>
        /// On iOS, makes TimerTick add the saved CurrentSession.TimerVal to its count once, so a
        /// resumed clock continues from the saved time.
        /// </summary>
        bool durationAdd;
        /// <summary>
        /// Lets a resumed session start the timer on its first reading even though remainingRevs no
        /// longer equals revAmount.
        /// </summary>
        bool startResumeTimer;
        /// <summary>
        /// Guards against starting a second TimerTick loop or restarting the stopwatch while one is
        /// running.
        /// </summary>
        bool timerRunning;
        /// <summary>
        /// Set by ShowStats once both directions reach zero; it stops the rev countdown and the
        /// timer loop, and lets the page close without asking.
        /// </summary>
        bool allSetsComplete;
        /// <summary>
        /// True while the set-finished alert is shown; RPM notifications are ignored and TimerTick
        /// leaves its loop.
        /// </summary>
        bool sessionPaused;

        /// <summary>
        /// destroyTime makes TimerTick exit; canClose lets the back and close handlers skip the
        /// confirmation dialog.
        /// </summary>
        public bool destroyTime;
        public bool canClose;

        /// <summary>
        /// Highest reading of the current set; it is cleared after the set-finished alert is
        /// dismissed.
        /// </summary>
        int peakRPM;

        int tempAvg = -1;

        /// <summary>
        /// Times the current set; close paths set it to null, which TimerTick also checks before
        /// counting.
        /// </summary>
        Stopwatch sessionTimer;

        /// <summary>
        /// Added to endGrid when the whole session is finished, and opens that session's stats.
        /// </summary>
        Button lastSessionBtn = new Button();

        /// <summary>
        /// Device DPI used to scale fonts; allPeak keeps the highest peakRPM over all sets for the
        /// final summary.
        /// </summary>
        float dpi;
        int allPeak;

        /// <summary>
        /// Keeps the DoNeedleCheck loop alive; EndSet clears it.
        /// </summary>
        private static bool sessionRunning;

        /// <summary>
        /// Readings received while the direction is wrong; the third one raises an alert.
        /// </summary>
        private static int wrongDirCnt;

        /// <summary>
        /// Set by the first reading after a reconnect so TimerTick deducts the reconnect time once,
        /// outside iOS.
        /// </summary>
        private static bool RPMValTimer;

        /// <summary>
        /// Retry counter for IOSRedoBT; ReconnectEvent resets it before each reconnect.
        /// </summary>
        private static int redoAttemps;

        /// <summary>
        /// When a resumed session starts its timer, these hold the restored seconds, which EndSet
        /// adds to the stopwatch time on iOS because the stopwatch was reset at resume.
        /// </summary>
        bool addEndTimer;
        int timeToAdd;

        /// <summary>
        /// One-element array holding the audio player; it plays the end-of-set sound and keeps the
        /// screen on, and close paths set it to null.
        /// </summary>
        SimpleAudio.ISimpleAudioPlayer[] players = new SimpleAudio.ISimpleAudioPlayer[1];

        /// <summary>
        /// Opens the embedded wav resource from App's assembly; any exception gives null instead of
        /// propagating.
        /// </summary>
        System.IO.Stream GetStreamFromFile()
        {
            try
            {            
                return typeof(App).GetTypeInfo().Assembly.GetManifestResourceStream("TopSpinApp.Standard.Audio.sms.wav");               
            }
            catch (Exception)
            {
                return null;
            }            
        }


        public TrainPage(int revs, int cw, int ccw, bool resuming)
        {
            // The toolbar item is added before InitializeComponent and later wired to CloseIOS, so
            // the close button goes through the same confirmation as the back button.
            xBtn = new ToolbarItem();
            ToolbarItems.Add(xBtn);
            InitializeComponent();

            #region SetSession

            // New session: the starting direction comes from App.isCW, the counters from the
            // arguments, and both progress labels start at "1/total".
            if (resuming == false)
            {
                if (App.isCW)
                {
                    shouldGo = 1;
                    isCW = true;
                    isCCW = false;
                }
                else
                {
                    shouldGo = 0;
                    isCW = false;
                    isCCW = true;
                }

                cwRemaining = cw;
                ccwRemaining = ccw;

                cwSetAmount = cw;
                ccwSetAmount = ccw;

                remainingRevs = revs;
                revAmount = revs;

                cwProgress.Text = "1/" + cwSetAmount;
                ccwProgress.Text = "1/" + ccwSetAmount;

                peakRPM = 0;
            }
            else if (resuming == true)
            {               
                // Resume: remaining counts, revs, peak and direction come from CurrentSession,
                // while set totals and revAmount still come from the arguments.
                if (CurrentSession.IsCW == true)
                {
                    shouldGo = 1;
                    isCW = true;
                    isCCW = false;
                }
                else
                {
                    shouldGo = 0;
                    isCW = false;
                    isCCW = true;
                }

                cwRemaining = CurrentSession.CwRemaining;
                ccwRemaining = CurrentSession.CCWRemaining;

                cwSetAmount = cw;
                ccwSetAmount = ccw;

                remainingRevs = CurrentSession.RemainingRevs;
                revAmount = revs;

                peakRPM = CurrentSession.PeakNum;

                incDir = CurrentSession.IncomingDir;

                // The saved expected direction takes precedence over the value derived from IsCW a
                // few lines above.
                shouldGo = CurrentSession.ShouldGoDirection;

                // With 4 clockwise sets and 2 remaining this shows "3/4"; with none remaining it
                // shows "4/4".
                if (cwRemaining > 0)
                    cwProgress.Text = (cwSetAmount - cwRemaining + 1).ToString() + "/" + cwSetAmount;
                else if (cwRemaining == 0)
                    cwProgress.Text = cwSetAmount + "/" + cwSetAmount;

                if (ccwRemaining > 0)
                    ccwProgress.Text = (ccwSetAmount - ccwRemaining + 1).ToString() + "/" + ccwSetAmount;
                else if (ccwRemaining == 0)
                    ccwProgress.Text = ccwSetAmount + "/" + ccwSetAmount;

                // Keeps the restored rev count in StartNewSet, continues the saved clock in
                // TimerTick on iOS, and starts the timer on the first reading.
                skipNewSetOnce = true;
                durationAdd = true;
                startResumeTimer = true;

                try
                {
                    // Shows the saved seconds as minutes and seconds; 75 saved seconds displays as
                    // "01:15".
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        timer.Text = TimeSpan.FromSeconds(CurrentSession.TimerVal).ToString(@"mm\:ss");
                    });
                }
                catch (Exception)
                {
                }
            }
            #endregion

            // The sound is loaded now so EndSet can play it at once; a null stream from
            // GetStreamFromFile is passed straight to Load.
            players[0] = App.CreateAudioPlayer();
            players[0].Load(GetStreamFromFile());
            // Keeps the display awake during the session, with a separate call for each platform;
            // the close paths undo this.
            Device.BeginInvokeOnMainThread(
                 () =>
                 {
                     if (Device.RuntimePlatform == Device.Android)
                     {
                         players[0].KeepPageOn(this);
                     }

                     if (Device.RuntimePlatform == Device.iOS)
                     {
                         players[0].KeepScreenOnIOS();
                     }
                 });

            NavigationPage.SetBackButtonTitle(this, "");
            xBtn.Clicked += CloseIOS;

            // Created but not started; it starts on the first counted RPM reading.
            sessionTimer = new Stopwatch();

            // SetupBT is async void and not awaited, so the constructor finishes before
            // notifications are subscribed.
            SetupBT();

            lastSessionBtn.Text = "View Session";
            saveCount = 0;
            lastSessionBtn.Clicked += ViewLastSession;

            #region setupviews

            NavigationPage.SetHasNavigationBar(this, true);

            if (Device.RuntimePlatform == Device.Android)
            {
                timePanel.Padding = new Thickness(0, 10, 0, -20);
                togoPanel.Padding = new Thickness(0, 10, 0, -20);
            }

            dpi = App.DeviceDPI;

            // Large screens use smaller fractions: at 560 DPI rpmNum is about 62 and most labels
            // about 43, while at 480 DPI rpmNum is 80 and most labels 48. Two-digit set totals
            // halve the progress font to fit.
            if (dpi >= 520)
            {
                rpmLbl.FontSize = (dpi / 13);
                rpmNum.FontSize = (dpi / 9);

                peakLbl.FontSize = (dpi / 13);
                peakNum.FontSize = (dpi / 13);

                toGo.FontSize = (dpi / 13);
                toGoTitle.FontSize = (dpi / 13);

                timer.FontSize = (dpi / 13);
                timerTitle.FontSize = (dpi / 13);

                setHeight.Height = (dpi / 9);

                cwProgress.FontSize = (dpi / 13);
                ccwProgress.FontSize = (dpi / 13);

                if (cwSetAmount > 9 || ccwSetAmount > 9)
                {
                    cwProgress.FontSize = (dpi / 26);
                    ccwProgress.FontSize = (dpi / 26);
                }

            }
            else
            {
                rpmLbl.FontSize = (dpi / 10);
                rpmNum.FontSize = (dpi / 6);

                peakNum.FontSize = (dpi / 10);
                peakLbl.FontSize = (dpi / 10);

                toGo.FontSize = (dpi / 10);
                toGoTitle.FontSize = (dpi / 10);

                timer.FontSize = (dpi / 10);
                timerTitle.FontSize = (dpi / 10);

                setHeight.Height = (dpi / 6);

                cwProgress.FontSize = (dpi / 8);
                ccwProgress.FontSize = (dpi / 8);

                if (cwSetAmount > 9 || ccwSetAmount > 9)
                {
                    cwProgress.FontSize = (dpi / 14);
                    ccwProgress.FontSize = (dpi / 14);
                }

            }

            // The final summary label stays invisible until ShowStats finishes the session.
            endPeak.FontSize = (dpi / 16);
            endPeak.Opacity = 0;

            thick.StartThickness = (dpi / 6);
            thick.EndThickness = (dpi / 6);

            #endregion

            timer.Text = sessionTimer.Elapsed.Seconds.ToString();

            // Reconnects re-subscribe the characteristics through ReconnectEvent; TerminatePage
            // removes this handler.
            App.ReconnectUpdate += ReconnectEvent;

            // A new session writes its starting direction and counts to CurrentSession so it can
            // be resumed.
            if (resuming == false)
            {
                CurrentSession.ShouldGoDirection = shouldGo;
                CurrentSession.IsCW = isCW;
                CurrentSession.IsCCW = isCCW;
                CurrentSession.CwRemaining = cwRemaining;
                CurrentSession.CCWRemaining = ccwRemaining;
            }

            // Highlights the active direction and clears rpmStore; remainingRevs is reset here
            // unless skipNewSetOnce is set.
            StartNewSet();
            toGo.Text = String.Format("{0}", remainingRevs);
        }

        private void ReconnectEvent(EventArgs e)
        {
            // Android re-subscribes through RedoBTSetup and other platforms through IOSRedoBT;
            // exceptions from either call are swallowed.
            try
            {
                redoAttemps = 0;
                if (Device.RuntimePlatform == Device.Android)
                {
                    RedoBTSetup();
                }
                else
                {
                    IOSRedoBT();
                }
            }
            catch (Exception)
            {

            }
            
        }

        /// <summary>
        /// Resumes an existing session so the values can be used.
        /// </summary>
        /// <param name="cwReamin">Amount of CW laps that remain in the session</param>
        /// <param name="ccwRemain">Amount of CCW laps that remain in the session</param>
        /// <param name="cwSet">Current CW set</param>
        /// <param name="ccwSet">Current CCW set</param>
        /// <param name="remainRev">Amount of revolutions remaining in the current set</param>
        /// <param name="revAmnt">Current revolution set</param>
        /// <param name="isCw">Is the set direction CW</param>
        /// <param name="isCcw">Is the set direction CCW</param>
        /// <param name="incomingDir">Is the incoming direction information correct compared to the saved session</param>
        /// <param name="curDirection">Is the current direction CW or CCW</param>
        public void ResumeSession(int cwReamin, int ccwRemain, int cwSet, int ccwSet, int remainRev, int revAmnt, bool isCw, bool isCcw, bool incomingDir, int curDirection)
        {
            // After restoring the values, the method completes the current set the way EndSet
            // does, but without saving stats or showing the alert. It takes one set off the
            // expected direction and flips the direction; for example, shouldGo 1 with 3 clockwise
            // sets left gives 2 left and shouldGo 0.
            cwRemaining = cwReamin;
            ccwRemaining = ccwRemain;

            cwSetAmount = cwSet;
            ccwSetAmount = ccwSet;

            remainingRevs = remainRev;
            revAmount = revAmnt;

            isCW = isCw;
            isCCW = isCcw;

            incDir = incomingDir;
            shouldGo = curDirection;

            if (cwRemaining > 0)
            {
                cwProgress.Text = (cwSetAmount - cwRemaining + 1).ToString() + "/" + cwSetAmount;
            }


            if (ccwRemaining > 0)
            {
                ccwProgress.Text = (ccwSetAmount - ccwRemaining + 1).ToString() + "/" + ccwSetAmount;
            }

            toGo.Text = String.Format("{0}", remainingRevs);

            if (shouldGo == 1 && allSetsComplete == false)
            {
                ChangeBGColour("#42f47d");
                cwRemaining--;

                CurrentSession.CwRemaining = cwRemaining;

                isCW = false;
                isCCW = true;

                CurrentSession.IsCW = isCW;
                CurrentSession.IsCCW = isCCW;

                shouldGo = 0;

                CurrentSession.ShouldGoDirection = shouldGo;

                if (cwRemaining > 0)
                {
                    cwProgress.Text = (cwSetAmount - cwRemaining + 1).ToString() + "/" + cwSetAmount;
                }
            }
            else if (allSetsComplete == false)
            {
                ChangeBGColour("#42f47d");
                ccwRemaining--;

                CurrentSession.CCWRemaining = ccwRemaining;

                isCCW = false;
                isCW = true;

                CurrentSession.IsCW = isCW;
                CurrentSession.IsCCW = isCCW;

                shouldGo = 1;

                CurrentSession.ShouldGoDirection = shouldGo;

                if (ccwRemaining > 0)
                {
                    ccwProgress.Text = (ccwSetAmount - ccwRemaining + 1).ToString() + "/" + ccwSetAmount;
                }
            }


            // The rev countdown is refilled for the next set whenever either direction still has
            // sets left.
            if ((cwRemaining != 0) || (ccwRemaining != 0))
            {
                remainingRevs = revAmount;

                CurrentSession.RemainingRevs = remainingRevs;
                toGo.Text = String.Format("{0}", remainingRevs);
            }

            // Clears the gauge and average left from the previous set.
            needle.Value = 0;
            rpmNum.Text = "0";
            tempAvg = 0;
        }

        private void ChangeBGColour(string colorcode)
        {
            // Marshalled to the main thread because callers include BLE notification handlers.
            Device.BeginInvokeOnMainThread(() =>
            {
                BackgroundColor = Color.FromHex(colorcode);
            });
        }

        private void ViewLastSession(object o, EventArgs e)
        {
            // Stops the timer loop and stopwatch before leaving the page.
            destroyTime = true;
            sessionRunning = false;
            timerRunning = false;

            if (sessionTimer != null)
            {
                sessionTimer.Stop();
                sessionTimer = null;
            }

            // TerminatePage advances App.CurrentSessionNumber after saved sets, so subtracting one
            // below selects the number those sets were saved under.
            TerminatePage();

            var sd = App.GetSessionsByNumber(App.CurrentSessionNumber - 1);

            string sessionString = "";

            if (String.IsNullOrEmpty(sd[0].SessionTitle))
            {
                sessionString = "Session #" + sd[0].SessionNumber;
            }
            else
            {
                sessionString = "Session #" + sd[0].SessionNumber + sd[0].SessionTitle;
            }

            StatsDayPage tsd = new StatsDayPage(sd, true, sessionString);
            // The title shows the completion time in local time as "yyyy-MM-dd | hh:mm:ss tt".
            tsd.Title = sd[0].DateAndTimeCompleted.ToLocalTime().ToString("yyyy-MM-dd") + " | " + sd[0].DateAndTimeCompleted.ToLocalTime().ToString("hh:mm:ss tt");
            Navigation.PushModalAsync(new NavigationPage(tsd));
        }

        private async void TimerTick()
        {          
            // Seconds are counted in this local variable rather than read from the stopwatch, so
            // each new loop starts at zero unless the iOS resume adjustment adds the saved value.
            int duration = 0;

            while (true)
            {
                try
                {
                    // The loop runs only while the page is alive, the stopwatch exists and no set
                    // is paused; as soon as any of these fails the loop breaks, and
                    // ReceiveRPMValue starts a new one for the next set.
                    if ((sessionTimer != null && destroyTime == false && allSetsComplete == false) && sessionPaused == false)
                    {
                        await Task.Delay(995);

                        // The conditions are checked again because the set may end or the page may
                        // close during the delay.
                        if ((sessionTimer != null && destroyTime == false && allSetsComplete == false) && sessionPaused == false)
                        {
                            if ((durationAdd == true) && (Device.RuntimePlatform == Device.iOS))
                            {
                                durationAdd = false;
                                // iOS resume: with 75 saved seconds, the first tick shows 76.
                                duration += CurrentSession.TimerVal;
                            }

                            duration++;
                            // Stored each second so a resumed page can show and continue the
                            // elapsed time.
                            CurrentSession.TimerVal = duration;

                            if (RPMValTimer == true && Device.RuntimePlatform != Device.iOS)
                            {
                                // Removes the reconnect gap once: at 40 seconds with a 12.6 second
                                // reconnect, the count becomes 40 - 12 - 1 = 27, and it is clamped
                                // at zero.
                                duration = duration - (int)App.ReconnectTimer.Elapsed.TotalSeconds - 1;

                                sessionTimer.Elapsed.Subtract(App.ReconnectTimer.Elapsed);

                                if (duration < 0)
                                {
                                    duration = 0;
                                }

                                RPMValTimer = false;
                            }

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                timer.Text = TimeSpan.FromSeconds(duration).ToString(@"mm\:ss");
                            });
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                catch (Exception)
                {

                }           
            }
        }

        /// <summary>
        /// Called on the main thread from ReceiveRPMValue when the countdown reaches zero.
        /// Convert.ToInt32 rounds the mean half to even, so readings 200 and 201 give 200.5, which
        /// becomes 200.
        /// </summary>
        private void EndSet()
        {
            // Calculate Average
            tempAvg = Convert.ToInt32(rpmStore.Average());

            // Stop timer and reset
            sessionRunning = false;
            wrongDirCnt = 0;

            bool showStats = false;

            // Sound marking the end of the set; the null-conditional skips it if no player is
            // present.
            players[0]?.Play();

            // The stopwatch is stopped here, so its elapsed value becomes the set time saved
            // below.
            sessionTimer.Stop();

            Device.BeginInvokeOnMainThread(() =>
            {
                needle.Value = 0;
                rpmNum.Text = "0";
            });

            // Save to Storage
            sD = new StatsData();
            sD.DateAndTimeCompleted = DateTime.Now;
            sD.DatetimeStringKey = sD.DateAndTimeCompleted.ToString("yyyy-MM-dd hh:mm:ss tt");
            sD.AverageRPM = tempAvg;
            sD.PeakRPM = peakRPM;
            sD.SessionNumber = App.CurrentSessionNumber;
            #region TimerFixIOSScan
            // On iOS, a resumed set adds the seconds that had passed before the resume, because
            // the stopwatch restarted from zero.
            if (Device.RuntimePlatform == Device.iOS && addEndTimer == true)
            {
                sD.TimeElapsed = sessionTimer.Elapsed.Add(TimeSpan.FromSeconds(timeToAdd)).TotalSeconds;
                addEndTimer = false;
            }
            else
            {
                sD.TimeElapsed = sessionTimer.Elapsed.TotalSeconds;
            }
            #endregion
            // shouldGo still holds the direction of the finished set, because it is flipped only
            // further down.
            sD.Direction = shouldGo;
            sD.Revs = revAmount;

            App.SaveSessionData(sD);
            saveCount++;

            speedometer.Opacity = 0;
            rpmGrid.IsVisible = false;
            peakGrid.IsVisible = false;

            // Readings are ignored until the device reports the new expected direction.
            incDir = false;
            CurrentSession.IncomingDir = incDir;

            // End of Set
            if (peakRPM > allPeak)
            {
                allPeak = peakRPM;
            }

            // The branch for the finished direction lowers its remaining count, flips the expected
            // direction and calls ShowStats; with 3 clockwise sets and 3 remaining, this gives 2
            // remaining and the label "2/3". Once allSetsComplete is set, neither branch runs.
            if (shouldGo == 1 && allSetsComplete == false)
            {
                ChangeBGColour("#42f47d");
                cwRemaining--;

                CurrentSession.CwRemaining = cwRemaining;

                isCW = false;
                isCCW = true;

                CurrentSession.IsCW = isCW;
                CurrentSession.IsCCW = isCCW;

                shouldGo = 0;

                CurrentSession.ShouldGoDirection = shouldGo;

                cwProgress.FontAttributes = FontAttributes.None;

                if (cwRemaining > 0)
                {
                    cwProgress.Text = (cwSetAmount - cwRemaining + 1).ToString() + "/" + cwSetAmount;
                }

                ShowStats();
                showStats = true;

            }
            else if (allSetsComplete == false)
            {
                ChangeBGColour("#42f47d");
                ccwRemaining--;

                CurrentSession.CCWRemaining = ccwRemaining;

                isCCW = false;
                isCW = true;

                CurrentSession.IsCW = isCW;
                CurrentSession.IsCCW = isCCW;

                shouldGo = 1;

                CurrentSession.ShouldGoDirection = shouldGo;

                ccwProgress.FontAttributes = FontAttributes.None;

                if (ccwRemaining > 0)
                {
                    ccwProgress.Text = (ccwSetAmount - ccwRemaining + 1).ToString() + "/" + ccwSetAmount;
                }

                if (showStats == false)
                {
                    ShowStats();
                }

            }

            // Refills the countdown for the next set while either direction still has sets left.
            if ((cwRemaining != 0) || (ccwRemaining != 0))
            {
                remainingRevs = revAmount;

                CurrentSession.RemainingRevs = remainingRevs;
                toGo.Text = String.Format("{0}", remainingRevs);
            }

            needle.Value = 0;
            rpmNum.Text = "0";
            tempAvg = 0;
        }

        async private void ShowStats()
        {
            try
            {
                // Show Overlay of stats
                sessionPaused = true;
                timerRunning = false;

                string tempdir = "";

                // shouldGo was already flipped by EndSet, so tempdir names the direction of the
                // next set.
                if ((cwRemaining != 0) || (ccwRemaining != 0))
                {
                    if (shouldGo == 1)
                    {
                        tempdir = "CW";
                    }
                    else
                    {
                        tempdir = "CCW";
                    }

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // The accept button is null and the cancel button reads "Start new set",
                        // so dismissing returns false and starts the next set.
                        var alertResult = await DisplayAlert("Set finished", string.Format("Peak RPM: {0} {1}Time: {2}{3}Direction of next set: {4}", peakRPM, Environment.NewLine, sessionTimer.Elapsed.ToString(@"mm\:ss"), Environment.NewLine, tempdir), null, "Start new set");

                        peakRPM = 0;

                        // Start new set
                        if (alertResult == false)
                        {
                            StartNewSet();
                            sessionPaused = false;
                        }
                    });
                }
                else if (cwRemaining == 0 && ccwRemaining == 0)
                {
                    ChangeBGColour("#f44141");
                    allSetsComplete = true;
                    timerRunning = false;
                    // Clear rpm and stop timer
                    speedometer.Children.Clear();
                    rpmGrid.Children.Clear();
                    peakGrid.Children.Clear();

                    endPeak.Opacity = 1;

                    endPeak.Text = String.Format("Session finished {0}Peak Session RPM: {1} {2}Time: {3}", Environment.NewLine, allPeak, Environment.NewLine, sessionTimer.Elapsed.ToString(@"mm\:ss"));
                    endGrid.Children.Add(lastSessionBtn);

                    EndSession();
                }
            }
            catch (Exception)
            {

            }         
        }


        /// <summary>
        /// Starts a new set
        /// </summary>
        private void StartNewSet()
        {
            try
            {
                // Shows the gauges hidden by EndSet and unpauses readings.
                speedometer.Opacity = 1;
                rpmGrid.IsVisible = true;
                peakGrid.IsVisible = true;

                sessionPaused = false;

                peakNum.Text = peakRPM.ToString();

                // Bolds and brightens the active direction's label and image, dims the other, and
                // clears the readings for the new average.
                if (isCCW == true)
                {
                    ChangeBGColour("#FFFFFF");
                    ccwProgress.FontAttributes = FontAttributes.Bold;
                    cwProgress.Opacity = 0.25;
                    ccwProgress.Opacity = 1;
                    cw_img.Opacity = 0.25;
                    ccw_img.Opacity = 1;
                    sessionPaused = false;
                    rpmStore.Clear();
                }
                else if (isCW == true)
                {
                    ChangeBGColour("#FFFFFF");
                    cwProgress.FontAttributes = FontAttributes.Bold;
                    ccwProgress.Opacity = 0.25;
                    cwProgress.Opacity = 1;
                    ccw_img.Opacity = 0.25;
                    cw_img.Opacity = 1;
                    sessionPaused = false;
                    rpmStore.Clear();
                }

                // Fresh sets start at revAmount; a resumed set keeps its restored count.
                if (skipNewSetOnce == false)
                {
                    remainingRevs = revAmount;

                    CurrentSession.RemainingRevs = remainingRevs;
                    toGo.Text = String.Format("{0}", remainingRevs);
                }
            }
            catch (Exception)
            {

            }
        }

        private void EndSession()
        {
            try
            {
                // Stops both notifications when the session ends; the handlers stay attached until
                // TerminatePage removes them. The calls are not awaited.
                App.Characteristics[Direction].StopUpdatesAsync();
                App.Characteristics[RPM].StopUpdatesAsync();

                App.DataSubscribed = false;
            }
            catch (Exception)
            {
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        protected override void OnAppearing()
        {
            // Resets App's idle timer when the page appears; RPM notifications reset it as well.
            App.ResetIdleTimer();
            base.OnAppearing();
        }


        private async void EndSessionPopup()
        {
            bool seshRes = false;
            // The confirmation runs on the main thread; Yes sets canClose so the repeated
            // OnBackButtonPressed call goes down the closing path.
            Device.BeginInvokeOnMainThread(async () =>
            {
                seshRes = await DisplayAlert("End Session", "Are you sure you want to end this session? All progress will be lost", "Yes", "No");
                {
                    if (seshRes == true)
                    {
                        canClose = true;
                        OnBackButtonPressed();
                    }
                    else
                    {
                        canClose = false;
                    }
                }
            });
        }

        private async void EndSessionPopupIOS()
        {
            bool seshRes = false;
            // The same confirmation for the toolbar close button; Yes re-enters CloseIOS with
            // canClose set.
            Device.BeginInvokeOnMainThread(async () =>
            {
                seshRes = await DisplayAlert("End Session", "Are you sure you want to end this session? All progress will be lost", "Yes", "No");
                {
                    if (seshRes == true)
                    {
                        canClose = true;
                        CloseIOS(this, new EventArgs());
                    }
                    else
                    {
                        canClose = false;
                    }
                }
            });

        }

        private void CloseIOS(object sender, EventArgs e)
        {
            // A finished session closes without asking; otherwise the confirmation is shown and
            // nothing else happens until it returns.
            if (allSetsComplete == true)
            {
                canClose = true;
            }

            if (canClose == false)
            {
                EndSessionPopupIOS();                
            }
            else
            {
                sessionRunning = false;
                timerRunning = false;
                destroyTime = true;

                if (sessionTimer != null)
                {
                    sessionTimer.Stop();
                    sessionTimer = null;
                }

                try
                {
                    // Screen-keep-on flags are removed on the main thread, and players is set to
                    // null only after players[0] has been used inside the same lambda.
                    Device.BeginInvokeOnMainThread(
                        () =>
                        {
                            if (Device.RuntimePlatform == Device.Android)
                            {
                                players[0].RemoveScreenFlagsAndroid(this);
                            }

                            if (Device.RuntimePlatform == Device.iOS)
                            {
                                players[0].RemoveScreenFlagIOS();
                            }
                            players = null;
                        });
                }
                catch { }
               

                // Handlers are detached and the session number is advanced before the modal page
                // is popped.
                TerminatePage();

                Navigation.PopModalAsync();
            }        

        }


        private void TerminatePage()
        {
            // Stop counting up stats
            if (saveCount > 0)
            {
                // The session number is not advanced while App reports a reconnection in progress,
                // so sets saved across a reconnect keep the same number.
                if (ReconnectionInProgress == false)
                {
                    App.CurrentSessionNumber++;
                }
                saveCount = 0;
            }

            destroyTime = true;
            timerRunning = false;
            try
            {
                App.StopData();
                rpmStore.Clear();
                rpmStore = null;
            }
            catch (Exception)
            {
            }

            try
            {
                // Handlers are removed before notifications stop, so no reading reaches this page
                // afterwards.
                App.Characteristics[Direction].ValueUpdated -= ReceiveDirectionChange;
                App.Characteristics[RPM].ValueUpdated -= ReceiveRPMValue;

                App.Characteristics[RPM].StopUpdatesAsync();
                App.Characteristics[Direction].StopUpdatesAsync();
            }
            catch (Exception)
            {
            }

            App.ReconnectUpdate -= ReconnectEvent;
            App.TrainPageShown = false;

            // On iOS during reconnection, the page is still reported as shown.
            if (Device.RuntimePlatform == Device.iOS && App.ReconnectionInProgress == true)
            {
                App.TrainPageShown = true;
            }
        }

        /// <summary>
        /// Public close for callers outside the page; the screen flags, the termination and the pop
        /// all run together on the main thread.
        /// </summary>
        public void TerminateAndPop()
        {            
            try
            {
                destroyTime = true;
                timerRunning = false;

                Device.BeginInvokeOnMainThread(
                    () =>
                    {
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            players[0].RemoveScreenFlagsAndroid(this);
                        }

                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            players[0].RemoveScreenFlagIOS();
                        }
                        players = null;

                        sessionRunning = false;

                        TerminatePage();
                        Navigation.PopModalAsync();
                    });
            }
            catch (Exception)
            {

            }
        }

        protected override bool OnBackButtonPressed()
        {
            if (allSetsComplete == true)
            {
                canClose = true;
            }

            // Returning true consumes the back press while the confirmation is open;
            // EndSessionPopup calls back in with canClose set.
            if (canClose == false)
            {
                EndSessionPopup();
                return true;
            }
            else
            {
                destroyTime = true;
                timerRunning = false;
                sessionRunning = false;

                if (sessionTimer != null)
                {
                    sessionTimer.Stop();
                    sessionTimer = null;
                }

                Device.BeginInvokeOnMainThread(
                () =>
                {
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        players[0].RemoveScreenFlagsAndroid(this);
                    }

                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        players[0].RemoveScreenFlagIOS();
                    }
                    players = null;
                });
                
                TerminatePage();


                return base.OnBackButtonPressed();
            }
        }

        private async void SetupBT()
        {
            // Subscribes only once App reports its Bluetooth setup as finished. Each handler is
            // attached before its StartUpdatesAsync, so the first notifications are delivered.
            if (BTSetupFinished == true)
            {
                try
                {
                   
                    App.BeginSession();

                    App.Characteristics[Direction].ValueUpdated += ReceiveDirectionChange;
                    await App.Characteristics[Direction].StartUpdatesAsync();

                    App.Characteristics[RPM].ValueUpdated += ReceiveRPMValue;
                    await App.Characteristics[RPM].StartUpdatesAsync();

                    App.DataSubscribed = true;
                    ReconnectSetupFinished = true;                    
                }
                catch (Exception e)
                {
                    // A GATT write failure, matched in any case, is treated as a lost device: the
                    // app disconnects, alerts, pops this page and navigates to settings. Any other
                    // exception is ignored.
                    if (e.Message.ToUpper().Contains("GATT: WRITE"))
                    {
                        App.Connected = false;
                        await App.DisconnectDevices();
                        App.DoBatteryEvent();

                        Device.BeginInvokeOnMainThread(() =>
                        {                    
                            DisplayAlert("Disconnected", "Lost connection to device, please ensure the helmet is on and reconnect", "OK");
                        });

                        await Navigation.PopModalAsync();

                        App.ReconnectUpdate -= ReconnectEvent;
                        App.TrainPageShown = false;
                        App.NavigateToSettings();
                        return;
                    }                
                }             
            }
        }

        private async void RedoBTSetup()
        {
            // Android reconnect path; it runs only while App.RedoSetupOnce is set, and the first
            // reading after reconnecting clears that flag.
            if (BTSetupFinished == true && RedoSetupOnce == true)
            {
                try
                {
                    App.BeginSession();

                    // Removing before adding leaves exactly one subscription of each handler,
                    // because removing a handler that is not attached does nothing.
                    App.Characteristics[Direction].ValueUpdated -= ReceiveDirectionChange;
                    App.Characteristics[RPM].ValueUpdated -= ReceiveRPMValue;

                    App.Characteristics[Direction].ValueUpdated += ReceiveDirectionChange;
                    await App.Characteristics[Direction].StartUpdatesAsync();

                    App.Characteristics[RPM].ValueUpdated += ReceiveRPMValue;
                    await App.Characteristics[RPM].StartUpdatesAsync();

                    App.DataSubscribed = true;
                    ReconnectSetupFinished = true;

                    UserDialogs.Instance.HideLoading();                    
                }
                catch (Exception e)
                {                 
                    // A GATT write failure here is still treated as subscribed, and the loading
                    // dialog is hidden.
                    if (e.Message.ToUpper().Contains("GATT: WRITE"))
                    {
                        App.DataSubscribed = true;
                        ReconnectSetupFinished = true;
                        UserDialogs.Instance.HideLoading();
                    }
                }
            }
        }

        private async void IOSRedoBT()
        {
            if (BTSetupFinished == true)
            {
                try
                {
                    // Unlike the Android path, notifications and App data are fully stopped before
                    // the session is begun again.
                    App.Characteristics[Direction].ValueUpdated -= ReceiveDirectionChange;
                    App.Characteristics[RPM].ValueUpdated -= ReceiveRPMValue;

                    await App.Characteristics[RPM].StopUpdatesAsync();
                    await App.Characteristics[Direction].StopUpdatesAsync();
                    App.StopData();

                    App.BeginSession();

                    App.Characteristics[Direction].ValueUpdated += ReceiveDirectionChange;
                    await App.Characteristics[Direction].StartUpdatesAsync();

                    App.Characteristics[RPM].ValueUpdated += ReceiveRPMValue;
                    await App.Characteristics[RPM].StartUpdatesAsync();

                    App.DataSubscribed = true;
                    ReconnectSetupFinished = true;

                    UserDialogs.Instance.HideLoading();                  
                }
                catch (Exception e)
                {
                    if (e.Message.ToUpper().Contains("GATT: WRITE"))
                    {
                        // Each GATT write failure re-runs App.SetupServices and retries; since
                        // ReconnectEvent resets the counter to 0, the setup is tried at most three
                        // times in all. The retry is not awaited.
                        redoAttemps++;
                        await App.SetupServices();
                        if (redoAttemps < 3)
                        {
                            IOSRedoBT();
                        }
                    }
                }
            }
        }


        private async void DoNeedleCheck()
        {
            // Every 1.25 seconds it compares the number of readings; if no reading arrived since
            // the last check, for example 40 and then 40 again, the gauge drops to zero. The loop
            // stops when EndSet clears sessionRunning.
            int lastRPMCnt = 0;

            try
            {
                while (sessionRunning == true)
                {
                    if (lastRPMCnt == rpmStore.Count && lastRPMCnt != 0)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            needle.Value = 0;
                            rpmNum.Text = "0";
                        });
                    }
                    lastRPMCnt = rpmStore.Count;
                    await Task.Delay(new TimeSpan(0, 0, 0, 1, 250));
                }
            }
            catch (Exception)
            {               
            }
        }

        void ReceiveRPMValue(object o, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs args)
        {
            // Readings are dropped entirely while the set-finished alert is shown.
            if (sessionPaused == false)
            {
                App.ResetIdleTimer();

                if (incDir == true)
                {
                    // First reading after a reconnect: the reconnect stopwatch is frozen and
                    // TimerTick is told to deduct it.
                    if (App.SubtractReconnectTimer == true)
                    {
                        RPMValTimer = true;
                        App.ReconnectTimer.Stop();
                        App.SubtractReconnectTimer = false;
                        App.RedoSetupOnce = false;
                    }

                    // The RPM is a little-endian 16-bit value, so bytes 0x2C, 0x01 give 0x012C =
                    // 300.
                    int incomingValue = args.Characteristic.Value[1] << 8 | args.Characteristic.Value[0];

                    // A resumed session starts its clock on the first reading and records the
                    // restored seconds for EndSet.
                    if (startResumeTimer == true && sessionTimer != null && timerRunning == false)
                    {
                        startResumeTimer = false;

                        sessionRunning = true;

                        DoNeedleCheck();

                        sessionTimer.Reset();
                        sessionTimer.Elapsed.Add(TimeSpan.FromSeconds(CurrentSession.TimerVal));

                        Task.Factory.StartNew(() =>
                        {
                            TimerTick();
                        });
                        sessionTimer.Start();

                        #region TimerFixIOSScan
                        addEndTimer = true;
                        timeToAdd = CurrentSession.TimerVal;
                        #endregion

                        timerRunning = true;
                    }

                    // A fresh set starts timing on its first reading, because only then does
                    // remainingRevs still equal revAmount.
                    if (remainingRevs == revAmount && sessionTimer != null && timerRunning == false)
                    {
                        sessionRunning = true;

                        DoNeedleCheck();

                        sessionTimer.Reset();

                        Task.Factory.StartNew(() =>
                        {
                            TimerTick();
                        });

                        timerRunning = true;

                        sessionTimer.Start();                       
                    }

                    try
                    {
                        // The reading is stored before the countdown callback, so EndSet's average
                        // includes the reading that ends the set.
                        rpmStore.Add(incomingValue);
                    }
                    catch (Exception)
                    {
                    }

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // The needle stops at 500 while the label shows the true value; a reading
                        // of 620 shows the needle at 500 and the text "620".
                        if (incomingValue < 500)
                        {
                            needle.Value = incomingValue;
                        }
                        else
                        {
                            needle.Value = 500;
                        }

                        rpmNum.Text = incomingValue.ToString();

                        if (incomingValue > peakRPM)
                        {
                            peakRPM = incomingValue;
                            CurrentSession.PeakNum = peakRPM;
                            peakNum.Text = peakRPM.ToString();
                        }

                        // The countdown runs on the main thread, so EndSet and its UI updates run
                        // there too.
                        if (allSetsComplete == false)
                        {
                            remainingRevs--;

                            CurrentSession.RemainingRevs = remainingRevs;
                            toGo.Text = String.Format("{0}", remainingRevs);

                            if (remainingRevs == 0)
                            {
                                EndSet();
                            }
                        }
                    });
                }
                else
                {
                    // Readings while the direction is wrong only count toward the alert; the third
                    // one shows it and resets the count.
                    wrongDirCnt++;

                    if (wrongDirCnt >= 3)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            DisplayAlert("Direction", "You are spinning in the wrong direction for the current set", "OK");
                            wrongDirCnt = 0;
                        });
                    }
                }
            }           
        }

        void ReceiveDirectionChange(object o, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs args)
        {
            try
            {
                // Byte 0 is the direction code; matching shouldGo lets the RPM handler count
                // readings, and the result is copied to CurrentSession for resume.
                int incomingValue = args.Characteristic.Value[0];

                if (incomingValue == shouldGo)
                {
                    incDir = true;
                    CurrentSession.IncomingDir = incDir;
                }
                else
                {
                    incDir = false;
                    CurrentSession.IncomingDir = incDir;
                }
            }
            catch (Exception)
            {
            }
        }

        private enum DrumType
        {
            TomTom = 0,
            count = 1,
        }
    }
}
