/*
 * Drives the app through Start, seeded with stored sessions via Start.Stored and Start.Set, to
 * check the statistics list, its paging and date filter, a session's detail and deletion, its
 * title and notes, and the Help screens. Each test makes its own Start inside a using block,
 * connects, sends text commands through Do and asserts on the screen text returned; WaitFor is
 * used where an expected text must appear before the screen is read. Persistence of titles and
 * notes is checked by building a second Start on the same stored home and connecting with
 * ConnectRemembered.
 */
using System;
using System.Linq;
using TopSpinApp;
using Xunit;

namespace Tests
{
    // Job 4: browse the statistics; job 5: read or delete a session; job 6: its title and notes;
    // job 11: data from an older version.
    public class StatsTests
    {
        /// <summary>
        /// Formats the date that many days before today in the yyyy-MM-dd form the date pickers are
        /// given, so the filter checks stay relative to the day the tests run.
        /// </summary>
        static string Day(int daysAgo)
        {
            return DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd");
        }

        [Fact]
        public void BrowsesTheLatestSessionsByPagesAndByDates()
        {
            // Fifty-five sessions with two sets each; the last Set argument, 60 - n, lines up with
            // Day, so session n lies 60 - n days back, which the date-range checks below depend
            // on.
            var sets = Enumerable.Range(1, 55).SelectMany(n => new[] { Start.Set(n, 1, 200 + n, 10, 60 - n), Start.Set(n, 0, 100 + n, 10, 60 - n) });
            using (var app = new Start(Start.Stored(5, sets.ToArray())))
            {
                app.Connect();
                var screen = app.Do("tap Stats");
                // With 55 sessions the first page holds the newest 50, numbered 6 to 55, newest
                // first, and Previous is disabled because nothing newer exists.
                Assert.Contains("6 - 55", screen);
                Assert.True(screen.IndexOf("Session #55") < screen.IndexOf("Session #54"));
                Assert.Contains("Peak RPM: 155", screen);
                Assert.DoesNotContain("Session #5 ", screen);
                Assert.Contains("[< Previous] previousBtn (disabled)", screen);
                screen = app.Do("tap Next >");
                // The second page holds the remaining five, and Next is disabled since no older
                // page exists.
                Assert.Contains("1 - 5", screen);
                Assert.Contains("Session #1 (tap)", screen);
                Assert.DoesNotContain("Session #6 ", screen);
                Assert.Contains("[Next >] nextBtn (disabled)", screen);
                screen = app.Do("tap < Previous");
                Assert.Contains("6 - 55", screen);
                Assert.Contains("[< Previous] previousBtn (disabled)", screen);

                app.Do("tap cal_icon.png");
                app.Do("pick startDate " + Day(50));
                screen = app.Do("pick endDate " + Day(48));
                // Sessions 10, 11 and 12 are the only ones dated 50 to 48 days back, so exactly
                // three tappable rows are expected.
                Assert.Contains("Session #12 (tap)", screen);
                Assert.Contains("Session #10 (tap)", screen);
                Assert.Equal(3, Start.Count(screen, "(tap)"));
                // An end date earlier than the start date matches nothing and raises an alert,
                // which is answered next.
                screen = app.Do("pick endDate " + Day(51));
                Assert.Contains("No sessions found in that date range", screen);
                app.Do("answer OK");
                // Tapping the calendar icon again drops the filter and shows the latest page; Next
                // must still reach the oldest five, also after an extra open-and-close of the
                // calendar.
                screen = app.Do("tap cal_icon.png");
                Assert.Contains("6 - 55", screen);
                Assert.Contains("1 - 5", app.Do("tap Next >"));
                app.Do("tap cal_icon.png");
                app.Do("tap cal_icon.png");
                Assert.Contains("1 - 5", app.Do("tap Next >"));
            }
        }

        /// <summary>
        /// With 105 sessions there are three pages, 56 - 105, 6 - 55 and 1 - 5; after paging to the
        /// oldest and returning to the latest through the calendar icon, Previous must step back
        /// from the new position, not the old one.
        /// </summary>
        [Fact]
        public void PreviousAfterReturningToTheLatestShowsThePageBefore()
        {
            var sets = Enumerable.Range(1, 105).Select(n => Start.Set(n, 1, 200, 10, 110 - n));
            using (var app = new Start(Start.Stored(5, sets.ToArray())))
            {
                app.Connect();
                app.Do("tap Stats");
                app.Do("tap Next >");
                Assert.Contains("1 - 5", app.Do("tap Next >"));
                app.Do("tap cal_icon.png");
                // The second tap closes the date picker and resets the list to the newest page.
                Assert.Contains("56 - 105", app.Do("tap cal_icon.png"));
                app.Do("tap Next >");
                app.Do("tap Next >");
                Assert.Contains("6 - 55", app.Do("tap < Previous"));
            }
        }

        [Fact]
        public void NoSessionsSaysSo()
        {
            using (var app = new Start())
            {
                app.Connect();
                // A Start built without a stored home has no sessions, so the list shows this
                // message instead of rows.
                Assert.Contains("No sessions available", app.Do("tap Stats"));
            }
        }

        [Fact]
        public void ShowsASessionsBestsAndAveragesAndDeletesIt()
        {
            // Session 1 has four sets and session 2 has two; the expected bests, averages and
            // per-set rows below are what the app shows for these figures.
            var home = Start.Stored(5,
                Start.Set(1, 1, 300, 10, 1), Start.Set(1, 0, 250, 12, 1), Start.Set(1, 1, 320, 13, 1), Start.Set(1, 0, 260, 14, 1),
                Start.Set(2, 1, 280, 11, 0), Start.Set(2, 0, 270, 11, 0));
            using (var app = new Start(home))
            {
                app.Connect();
                app.Do("tap Stats");
                var screen = app.Do("tap Session #1");
                Assert.Contains("CW | 320 | 10 | 260.9 | 11.5", screen);
                Assert.Contains("CCW | 260 | 12 | 230.8 | 13", screen);
                // The clockwise table lists the first and third stored sets of session 1, with
                // their RPMs 300 and 320 in stored order.
                Assert.Contains("Set #: | 1 | 3", screen);
                Assert.Contains("RPM: | 300 | 320", screen);
                // Switching to counterclockwise shows the second and fourth sets, whose times are
                // 12 and 14.
                screen = app.Do("tap Counterclockwise");
                Assert.Contains("Set #: | 2 | 4", screen);
                Assert.Contains("Time: | 12 | 14", screen);

                app.Do("tap deleteImg");
                // Answering No keeps the session on screen; only Yes deletes it and returns to the
                // statistics list, which then lists session 2 alone.
                screen = app.Do("answer No");
                Assert.Contains("CW | 320", screen);
                app.Do("tap deleteImg");
                app.Do("answer Yes");
                screen = app.WaitFor("Title: Statistics");
                Assert.Contains("Session #2", screen);
                Assert.DoesNotContain("Session #1", screen);
            }
        }

        [Fact]
        public void TitleAndNotesAreSavedAndShown()
        {
            var home = Start.Stored(5, Start.Set(1, 1, 300, 10, 0), Start.Set(1, 0, 250, 12, 0));
            using (var app = new Start(home))
            {
                app.Connect();
                app.Do("tap Stats");
                app.Do("tap Session #1");
                app.Do("tap View/Edit title and notes");
                // Typing 31 characters raises the length alert and the field keeps only the first
                // 30; the newline in the next check makes sure nothing follows them.
                var screen = app.Do("type titleField " + new string('a', 31));
                Assert.Contains("Maximum title length is 30 characters", screen);
                Assert.Contains("Entry titleField: " + new string('a', 30) + "\n", screen);
                app.Do("answer OK");
                app.Do("type titleField Morning");
                app.Do("type notesField Felt good");
                screen = app.Do("tap Close");
                // After Close the detail header shows the title next to the session number.
                Assert.Contains("Session #1 Morning |", screen);
                // Leaving and reopening Stats from Train checks that the list row now carries the
                // title and a note icon.
                app.Do("back");
                app.Do("tap Train");
                screen = app.Do("tap Stats");
                Assert.Contains("Session #1 Morning (tap)", screen);
                Assert.Contains("noteicon.png", screen);
            }
            // A second Start on the same home, connected with ConnectRemembered, shows the notes
            // were stored and not only held by the first instance.
            using (var app = new Start(home))
            {
                app.ConnectRemembered();
                app.Do("tap Stats");
                Assert.Contains("Editor notesField: Felt good", app.Do("tap Session #1 Morning") + app.Do("tap View/Edit title and notes"));
            }
        }

        [Fact]
        public void SessionsWithNotesFromAnOlderVersionGetTheirNoteIcon()
        {
            // Only session 1 carries notes, given as an extra Set argument, and Stored gets 4 here
            // where the other tests pass 5.
            var home = Start.Stored(4,
                Start.Set(1, 1, 300, 10, 1, "old notes"), Start.Set(1, 0, 250, 12, 1),
                Start.Set(2, 1, 280, 11, 0), Start.Set(2, 0, 270, 11, 0));
            using (var app = new Start(home))
            {
                app.Connect();
                var screen = app.Do("tap Stats");
                // Exactly one note icon must appear, and it must come after the Session #1 text,
                // tying it to that session's row.
                Assert.Equal(1, Start.Count(screen, "noteicon.png"));
                Assert.True(screen.IndexOf("noteicon.png") > screen.IndexOf("Session #1"));
            }
        }
    }

    // Job 7: help.
    public class HelpTests
    {
        /// <summary>
        /// Opens each Help topic and checks a phrase from it, then the version alert, and finally
        /// that Help is also reachable from Settings.
        /// </summary>
        [Fact]
        public void HelpShowsEachTopicAndTheVersion()
        {
            using (var app = new Start())
            {
                app.Connect();
                var screen = app.Do("tap Help");
                Assert.Contains("- Connecting to Helmet\n- Routine Settings and Training\n- Statistics\n- Miscellaneous", screen);
                Assert.Contains("it will try to connect to the previous helmet used", app.Do("tap Connecting to Helmet"));
                Assert.Contains("The routine will begin in the clockwise direction", app.Do("tap Routine Settings and Training"));
                Assert.Contains("select a date range", app.Do("tap Statistics"));
                Assert.Contains("You can charge the helmet", app.Do("tap Miscellaneous"));
                screen = app.Do("tap Version");
                Assert.Contains("Alert: Version Number", screen);
                Assert.Contains("Build date:", screen);
                app.Do("answer OK");
                app.Do("back");
                app.Do("tap Settings");
                Assert.Contains("- Miscellaneous", app.Do("tap Help"));
            }
        }
    }
}
