using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Realms;
using TopSpinApp;
using Xunit;

namespace Tests
{
    // The start run as a user runs it: its own process and personal folder, commands typed, the screen read.
    sealed class Start : IDisposable
    {
        /// <summary>
        /// Ends every screen the start prints; screens are counted by splitting the output on it.
        /// </summary>
        const string End = "=== end ===";
        /// <summary>
        /// HOME is one variable for the whole test process, so Stored changes it only while holding
        /// this lock, and tests running in parallel never store into each other's folder.
        /// </summary>
        static readonly object HomeLock = new object();
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public Start(string home = null)
        {
            // A new temporary folder for each start unless one is given, so starts share stored
            // data only when a test passes the same home.
            Home = home ?? Directory.CreateTempSubdirectory("topspin-").FullName;
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "TopSpin.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            // Set only in the child's environment, so the test process's own HOME is left as it
            // is.
            info.Environment["HOME"] = Home;
            process = new Process { StartInfo = info };
            process.OutputDataReceived += (s, e) =>
            {
                lock (output)
                {
                    output.AppendLine(e.Data);
                }
            };
            process.Start();
            process.BeginOutputReadLine();
            // No command is typed before the first screen has been printed, which may take up to
            // 60 s.
            Wait(1, 60);
        }

        public string Home { get; }

        public string Output
        {
            get
            {
                lock (output)
                {
                    return output.ToString();
                }
            }
        }

        /// <summary>
        /// "a === end === b" splits into two parts, so it counts 1; text after the last marker
        /// belongs to no screen yet.
        /// </summary>
        int Screens => Output.Split(End).Length - 1;

        // Waits for the count-th screen; gives what came after the one before it.
        string Wait(int count, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (Screens < count)
            {
                // Fails at once if the start has exited, rather than waiting out the time.
                Assert.False(process.HasExited, "The start ended:\n" + Output);
                Assert.True(DateTime.Now < until, "No screen came:\n" + Output);
                Thread.Sleep(50);
            }
            // Part count-1 is the text between the end of the screen before and the end of this
            // one; for count 1 it is everything printed before the first screen.
            return Output.Split(End)[count - 1];
        }

        // Types a command; gives what it said and the screen after it.
        public string Do(string command)
        {
            // Counted before the command is written, so the screen awaited is the one that answers
            // it; every command is expected to print exactly one screen.
            var count = Screens + 1;
            process.StandardInput.WriteLine(command);
            return Wait(count, 60);
        }

        // Shows the screen until it holds the text.
        public string WaitFor(string text, int seconds = 40)
        {
            return WaitUntil(s => s.Contains(text), seconds, text);
        }

        public string WaitUntil(Func<string, bool> shown, int seconds = 40, string what = "the condition")
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // Polls by typing show about every 300 ms; the screen returned is the last one shown,
            // and the time limit is checked only between polls.
            var screen = Do("show");
            while (!shown(screen))
            {
                Assert.True(DateTime.Now < until, "Waited for " + what + "; the screen:\n" + screen);
                Thread.Sleep(300);
                screen = Do("show");
            }
            return screen;
        }

        // The first start with a helmet on: it connects and opens Train.
        public void Connect()
        {
            // 80% is the battery that SettingsShowsTheHelmetsBattery expects.
            Do("helmet on 0A-0B 80");
            WaitFor("Connected to first device found");
            // Dismisses the connection alert, so later commands act on the Train screen.
            Do("answer OK");
        }

        // A later start with the remembered helmet on: it connects to it; gives the screen with the alert.
        public string ConnectRemembered()
        {
            Do("helmet on 0A-0B");
            var screen = WaitFor("Found last helmet used and successfully connected");
            Do("answer OK");
            return screen;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                // The start gets 10 s to quit on its own before it is killed.
                process.StandardInput.WriteLine("quit");
                if (!process.WaitForExit(10000))
                {
                    process.Kill();
                }
            }
            process.Dispose();
        }

        // Stores objects in the personal folder's database, as an older or earlier run of the app left them.
        public static string Stored(ulong schemaVersion, params RealmObject[] objects)
        {
            var home = Directory.CreateTempSubdirectory("topspin-").FullName;
            lock (HomeLock)
            {
                var old = Environment.GetEnvironmentVariable("HOME");
                // HOME is restored in finally, so a failing store does not leave later starts or
                // other tests pointing at this folder.
                Environment.SetEnvironmentVariable("HOME", home);
                try
                {
                    var realm = Realm.GetInstance(new RealmConfiguration { SchemaVersion = schemaVersion });
                    realm.Write(() =>
                    {
                        foreach (var o in objects)
                        {
                            realm.Add(o);
                        }
                    });
                }
                finally
                {
                    Environment.SetEnvironmentVariable("HOME", old);
                }
            }
            return home;
        }

        /// <summary>
        /// Shared by every test that builds sets, so it is incremented with Interlocked.
        /// </summary>
        static int sets;

        // One set of a session, finished the given number of days ago, after the sets made before it.
        public static StatsData Set(int session, int direction, int peak, double seconds, int daysAgo, string notes = "")
        {
            // Noon of the given day plus a second for each set made so far, so each set has its
            // own time and a set made later is later on the same day; for example, the third set,
            // 2 days ago, is 12:00:03 two days before today.
            var when = DateTime.Today.AddHours(12).AddDays(-daysAgo).AddSeconds(Interlocked.Increment(ref sets));
            return new StatsData
            {
                SessionNumber = session,
                DateAndTimeCompleted = when,
                DatetimeStringKey = when.ToString("yyyy-MM-dd hh:mm:ss tt"),
                PeakRPM = peak,
                AverageRPM = peak,
                TimeElapsed = seconds,
                Direction = direction,
                Revs = 50,
                Notes = notes
            };
        }

        public static int Count(string screen, string text)
        {
            // Counts only occurrences that don't overlap: "aaa" holds "aa" once.
            return screen.Split(text).Length - 1;
        }
    }
}
