// Stand-in for the phone's side of Xamarin.Forms (the platform renderer and its main thread):
// it keeps the main thread, the modal stack, the alerts and the loading message, shows the page
// on screen as text and delivers the user's touches to it. The console start calls it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public static class Phone
    {
        class Alert
        {
            public string Title, Message;
            public string[] Buttons;
            public TaskCompletionSource<int> Pressed;
        }

        class MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                Phone.Post(() => d(state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly List<Page> modals = new List<Page>();
        static readonly List<Alert> alerts = new List<Alert>();
        static Thread main;
        static Page shown;

        internal static string Loading;

        // Starts the main thread; the platform is what Device.RuntimePlatform says.
        public static void Start(string platform)
        {
            Device.RuntimePlatform = platform;
            main = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new MainContext());
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        // as an app crashes on a phone
                        Console.WriteLine("The app crashed: " + e);
                        Environment.Exit(1);
                    }
                }
            }) { IsBackground = true, Name = "main" };
            main.Start();
        }

        internal static void Post(Action action)
        {
            queue.Add(action);
        }

        // Runs the function on the main thread, waits for it, then for what it posted there.
        public static T Run<T>(Func<T> function)
        {
            var result = OnMain(function);
            // Each of three 50 ms pauses is followed by draining the queue, so continuations and
            // short delays land before the screen is read. Work posted after the last pause, such
            // as a longer delay or a late radio callback, shows only on a later screen, whereas a
            // phone would show it as soon as it ran.
            for (var settled = 0; settled < 3; settled++)
            {
                Thread.Sleep(50);
                while (queue.Count > 0)
                {
                    OnMain(() => 0);
                }
            }
            return result;
        }

        static T OnMain<T>(Func<T> function)
        {
            var result = default(T);
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    result = function();
                    done.Set();
                });
                done.Wait();
            }
            return result;
        }

        internal static void ScreenChanged()
        {
            if (Thread.CurrentThread != main)
            {
                Post(ScreenChanged);
                return;
            }
            var now = OnScreen();
            if (now == shown)
            {
                return;
            }
            var old = shown;
            shown = now;
            // Only the innermost page gets Appearing and Disappearing, whereas Xamarin.Forms also
            // raises them on the enclosing NavigationPage or TabbedPage.
            old?.SendDisappearing();
            now?.SendAppearing();
        }

        static Page Top()
        {
            lock (modals)
            {
                return modals.LastOrDefault() ?? Application.Current?.MainPage;
            }
        }

        static Page OnScreen()
        {
            var page = Top();
            while (page is NavigationPage || page is TabbedPage)
            {
                page = page is NavigationPage nav ? nav.CurrentPage : ((TabbedPage)page).CurrentPage;
            }
            return page;
        }

        internal static IReadOnlyList<Page> Modals()
        {
            lock (modals)
            {
                return modals.ToArray();
            }
        }

        internal static void PushModal(Page page)
        {
            lock (modals)
            {
                modals.Add(page);
            }
            ScreenChanged();
        }

        internal static Page PopModal()
        {
            var top = Modals().LastOrDefault();
            return top != null && CloseModal(top) ? top : null;
        }

        internal static bool CloseModal(Page page)
        {
            bool removed;
            lock (modals)
            {
                removed = modals.Remove(page);
            }
            ScreenChanged();
            return removed;
        }

        // An alert stays up, after those before it, until one of its buttons is pressed: the task gives its index.
        internal static Task<int> ShowAlert(string title, string message, params string[] buttons)
        {
            var alert = new Alert { Title = title, Message = message, Buttons = buttons, Pressed = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously) };
            lock (alerts)
            {
                alerts.Add(alert);
            }
            return alert.Pressed.Task;
        }

        static Alert AlertUp()
        {
            lock (alerts)
            {
                return alerts.FirstOrDefault();
            }
        }

        internal static bool Same(string shown, string target)
        {
            return string.Equals(shown?.Trim(), target.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        static bool Shows(Element e)
        {
            return !(e is VisualElement v) || (v.IsVisible && v.Opacity > 0 && (v.Scale > 0 || (v is Picker p && p.DialogOpen)));
        }

        // The lines a person sees of an element: its own, else those of what it holds; the leaves of one grid row share a line.
        internal static List<string> Lines(Element e)
        {
            var lines = new List<string>();
            if (!Shows(e))
            {
                return lines;
            }
            var line = e.Line();
            if (line != null)
            {
                lines.AddRange(line.Split('\n'));
                return lines;
            }
            var kids = e.Kids.Where(Shows).ToList();
            if (e is Grid)
            {
                foreach (var row in kids.Cast<View>().OrderBy(k => k.Row).ThenBy(k => k.Column).GroupBy(k => k.Row))
                {
                    if (row.All(k => !k.Kids.Any()))
                    {
                        var cells = row.Select(k => k.Line()).Where(l => l != null).ToList();
                        if (cells.Count > 0)
                        {
                            lines.Add(string.Join(" | ", cells));
                        }
                    }
                    else
                    {
                        lines.AddRange(row.SelectMany(Lines));
                    }
                }
            }
            else
            {
                lines.AddRange(kids.SelectMany(Lines));
            }
            if (e is View view && view.GestureRecognizers.Count > 0 && lines.Count > 0)
            {
                lines[0] += view.Tappable;
            }
            return lines;
        }

        // The text rendering of what a person sees: tabs, title, toolbar, the page, the loading message and the alert that is up.
        public static string Screen()
        {
            return Run(() =>
            {
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        return Render();
                    }
                    catch (Exception) when (attempt < 5)
                    {
                        // a background thread changed the page while it was drawn: draw it again
                    }
                }
            });
        }

        static string Render()
        {
            var lines = new List<string>();
            if (Top() is TabbedPage tabs)
            {
                lines.Add("Tabs: " + string.Join(" | ", tabs.Children.Select(c => c == tabs.CurrentPage ? "[" + c.Title + "]" : c.Title)));
            }
            var page = OnScreen();
            if (page != null)
            {
                if (page.HasNavigationBar && !string.IsNullOrEmpty(page.Title))
                {
                    lines.Add("Title: " + (page.HasBackButton && page.NavHost?.Stack.Count > 1 ? "< " : "") + page.Title);
                }
                var items = page.ToolbarItems.Where(t => !string.IsNullOrEmpty(t.Text ?? t.Icon)).Select(t => "[" + (t.Text ?? t.Icon) + "]").ToList();
                if (items.Count > 0)
                {
                    lines.Add("Toolbar: " + string.Join(" ", items));
                }
                lines.AddRange(Lines(page));
            }
            if (Loading != null)
            {
                lines.Add("Loading: " + Loading);
            }
            var alert = AlertUp();
            if (alert != null)
            {
                lines.Add("Alert: " + alert.Title);
                lines.AddRange((alert.Message ?? "").Replace("\r", "").Split('\n').Where(l => alert.Message != null).Select(l => "  " + l));
                lines.Add("  " + string.Join(" ", alert.Buttons.Where(b => b != null).Select(b => "[" + b + "]")));
            }
            return string.Join(Environment.NewLine, lines);
        }

        static IEnumerable<KeyValuePair<Element, View>> Visible(Element e, View tapper)
        {
            if (!Shows(e))
            {
                yield break;
            }
            if (e is View v && v.GestureRecognizers.Count > 0)
            {
                tapper = v;
            }
            yield return new KeyValuePair<Element, View>(e, tapper);
            foreach (var kid in e.Kids.ToArray())
            {
                foreach (var k in Visible(kid, tapper))
                {
                    yield return k;
                }
            }
        }

        // The elements on screen with that x:Name.
        static IEnumerable<Element> Named(Page page, string target)
        {
            return Visible(page, null).Select(p => p.Key).Where(e => Same(e.XName, target));
        }

        // A touch on the page on screen; the message says why it could not be done, or is null.
        static string Touch(Func<Page, string> touch)
        {
            return Run(() =>
            {
                if (AlertUp() != null)
                {
                    return "An alert is up: answer it first.";
                }
                var page = OnScreen();
                return page == null ? "Nothing is on screen." : touch(page);
            });
        }

        public static string Tap(string target)
        {
            return Touch(page =>
            {
                var item = page.ToolbarItems.FirstOrDefault(t => Same(t.Text, target) || Same(t.Icon, target));
                if (item != null)
                {
                    item.SendClicked();
                    return null;
                }
                if (Top() is TabbedPage tabs && tabs.Children.FirstOrDefault(c => Same(c.Title, target)) is Page tab)
                {
                    tabs.CurrentPage = tab;
                    return null;
                }
                foreach (var pair in Visible(page, null))
                {
                    var e = pair.Key;
                    if (e.TapText(target))
                    {
                        return null;
                    }
                    var named = Same(e.XName, target) || (e is Button b && Same(b.Text, target))
                        || (e is Image i && Same(i.Source, target)) || (e is Label l && Same(l.Text?.Replace("\n", " "), target));
                    if (!named)
                    {
                        continue;
                    }
                    if (e is Button button)
                    {
                        if (!button.IsEnabled)
                        {
                            return "\"" + target + "\" is disabled.";
                        }
                        button.SendClicked();
                        return null;
                    }
                    if (pair.Value != null)
                    {
                        foreach (var g in pair.Value.GestureRecognizers.ToArray())
                        {
                            g.SendTapped(pair.Value);
                        }
                        return null;
                    }
                    if (e is Picker picker)
                    {
                        picker.Focus();
                        return null;
                    }
                }
                return "Nothing to tap called \"" + target + "\" on screen.";
            });
        }

        // Picks a value in a picker's dialog (or a date in a date picker), which then closes.
        public static string Pick(string target, string value)
        {
            // A picker's dialog need not be open first, whereas on a phone a value can be picked
            // only from the open dialog.
            return Touch(page =>
            {
                foreach (var e in Named(page, target))
                {
                    if (e is Picker picker)
                    {
                        var index = picker.Items.ToList().FindIndex(s => Same(s, value));
                        if (index < 0)
                        {
                            return "\"" + value + "\" is not one of: " + string.Join(" | ", picker.Items);
                        }
                        picker.SelectedIndex = index;
                        picker.DialogOpen = false;
                        picker.SendUnfocused();
                        return null;
                    }
                    if (e is DatePicker datePicker)
                    {
                        DateTime date;
                        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                        {
                            return "\"" + value + "\" is not a date (for example 2026-12-31).";
                        }
                        datePicker.Date = date;
                        datePicker.SendUnfocused();
                        return null;
                    }
                }
                return "No picker called \"" + target + "\" on screen.";
            });
        }

        /// <summary>
        /// The whole text lands at once, raising TextChanged a single time with no focus events,
        /// whereas on a phone each keystroke changes the text and leaving the field raises
        /// Unfocused.
        /// </summary>
        public static string Type(string target, string text)
        {
            return Touch(page =>
            {
                foreach (var e in Named(page, target))
                {
                    if (e is Entry entry)
                    {
                        entry.Text = text;
                        return null;
                    }
                    if (e is Editor editor)
                    {
                        editor.Text = text;
                        return null;
                    }
                }
                return "No text field called \"" + target + "\" on screen.";
            });
        }

        public static string Answer(string button)
        {
            return Run(() =>
            {
                var alert = AlertUp();
                if (alert == null)
                {
                    return "No alert is up.";
                }
                var index = Array.FindIndex(alert.Buttons, b => b != null && Same(b, button));
                if (index < 0)
                {
                    return "The alert has no button \"" + button + "\".";
                }
                lock (alerts)
                {
                    alerts.Remove(alert);
                }
                alert.Pressed.SetResult(index);
                return null;
            });
        }

        /// <summary>
        /// When nothing handles the press, this only reports it, whereas on Android Xamarin.Forms
        /// passes the press on to the activity, which closes by default.
        /// </summary>
        public static string Back()
        {
            return Touch(page => page.SendBackButtonPressed() ? null : "Nothing to go back to.");
        }
    }
}
