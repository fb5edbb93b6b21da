/*
 * Shows a scrollable list of StatsData sessions as tappable cards, each giving the session number
 * and title, local completion time, peak RPM and an optional note icon. SetupStatsPage draws the
 * list held in currentView and sets the paging buttons. The next and previous buttons fetch a page
 * through App.GetNextSessions and redraw it with AppendSessions, and the calendar toolbar item
 * switches between date pickers and the list. Static App flags (StatsPageShown, SessionDeleted,
 * FirstSessionDisplayed, LastSessionDisplayed) carry state across these handlers and OnAppearing.
 * They decide whether the list is reloaded and whether a paging button acts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FFImageLoading.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TopSpinApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StatsPage : ContentPage
    {
        /// <summary>
        /// Screen density read from App.DeviceDPI. Every font size is dpi divided by a constant, so
        /// with dpi 420 the picker labels get 420/19 ≈ 22.1 and the detail lines get 420/26 ≈ 16.2.
        /// </summary>
        private float dpi;
        /// <summary>
        /// The sessions SetupStatsPage renders. The constructor, OnAppearing and the date handlers
        /// replace it. The paging handlers declare a local of the same name, so they leave this
        /// field unchanged.
        /// </summary>
        private List<StatsData> currentView = new List<StatsData>();

        public StatsPage(List<StatsData> sd)
        {
            // The calendar item's Clicked handler is attached after InitializeComponent and
            // toggles the date-filter panel.
            var toolbarItem = new ToolbarItem
            {
                Icon = "cal_icon.png"
            };
            this.ToolbarItems.Add(toolbarItem);

            InitializeComponent();

            toolbarItem.Clicked += dateFilter_Clicked;

            currentView = sd;

            dpi = App.DeviceDPI;
            pickStartLbl.FontSize = dpi / 19f;
            pickEndLbl.FontSize = dpi / 19f;
            sessionRangeText.FontSize = dpi / 16f;

            // Min and Max throw on an empty list, so an empty list shows a message. Otherwise the
            // lowest and highest numbers are shown, e.g. sessions 12, 15 and 20 give "12 - 20".
            if (sd.Count == 0)
            {
                sessionRangeText.Text = "No sessions available";
            }
            else
            {
                sessionRangeText.Text = sd.Min(s => s.SessionNumber) + " - " + sd.Max(s => s.SessionNumber).ToString();
            }

            // Builds the cards for currentView.
            SetupStatsPage();
        }

        // xaml parameterless constructor
        public StatsPage() : base() => InitializeComponent();

        // adds sessions to exisiting view
        void AppendSessions(List<StatsData> dat)
        {
            // Replaces rather than appends: mainStack is cleared and rebuilt from dat alone. Any
            // exception is swallowed, so an empty dat makes Min throw after the list was cleared,
            // leaving the old range text.
            try
            {
                // clears view
                mainStack.Children.Clear();
                // for every session that was found
                foreach (StatsData data in dat)
                {
                    // create a new frame to display
                    Frame frame = new Frame();

                    // Star column for the text stack, Auto column sized to the note icon.
                    Grid grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    // OnTapped depends on this layout: the sender is the Frame, grid child 0 is
                    // the StackLayout, and its first child is the title label.
                    var tgr = new TapGestureRecognizer();
                    tgr.Tapped += OnTapped;

                    frame.GestureRecognizers.Add(tgr);

                    StackLayout innerFrame = new StackLayout();
                    Label label1 = new Label();
                    if (!string.IsNullOrEmpty(data.SessionTitle))
                    {
                        // OnTapped recovers the session number from this text with a digit regex,
                        // so the number must be the first digits in it.
                        label1.Text = "Session #" + data.SessionNumber + data.SessionTitle;
                    }
                    else
                    {
                        label1.Text = "Session #" + data.SessionNumber;
                    }
                    label1.FontSize = dpi / 21f;
                    label1.FontAttributes = FontAttributes.Bold;
                    
                    Label label2 = new Label();
                    // Converted to local time and shown with a 12-hour clock and AM/PM designator.
                    // OnTapped builds the day page title in the same format.
                    label2.Text = data.DateAndTimeCompleted.ToLocalTime().ToString("yyyy-MM-dd") + " | " + data.DateAndTimeCompleted.ToLocalTime().ToString("hh:mm:ss tt");
                    label2.FontSize = dpi / 26f;

                    Label label3 = new Label();
                    label3.Text = "Peak RPM: " + data.PeakRPM;
                    label3.FontSize = dpi / 26f;
                    innerFrame.Children.Add(label1);
                    innerFrame.Children.Add(label2);
                    innerFrame.Children.Add(label3);
                    grid.Children.Add(innerFrame,0,0);

                    // The icon is added only on iOS or Android, where the two versions differ only
                    // in opacity (1 versus .8), so other platforms get no icon. It goes in column
                    // 1, row 0.
                    if(data.HasNotes)
                    {
                        if(Device.RuntimePlatform == Device.iOS)
                        {
                            CachedImage noteIcon = new CachedImage()
                            {
                                HorizontalOptions = LayoutOptions.End,
                                VerticalOptions = LayoutOptions.Center,
                                WidthRequest = 40,
                                HeightRequest = 40,
                                CacheDuration = TimeSpan.FromDays(30),
                                DownsampleToViewSize = true,
                                RetryCount = 0,
                                RetryDelay = 250,
                                BitmapOptimizations = true,
                                Source = "noteicon.png",
                                Opacity = 1
                            };

                            grid.Children.Add(noteIcon,1,0);
                        }
                        else if(Device.RuntimePlatform == Device.Android)
                        {
                            CachedImage noteIcon = new CachedImage()
                            {
                                HorizontalOptions = LayoutOptions.End,
                                VerticalOptions = LayoutOptions.Center,
                                WidthRequest = 40,
                                HeightRequest = 40,
                                CacheDuration = TimeSpan.FromDays(30),
                                DownsampleToViewSize = true,
                                RetryCount = 0,
                                RetryDelay = 250,
                                BitmapOptimizations = true,
                                Source = "noteicon.png",
                                Opacity = .8
                            };

                            grid.Children.Add(noteIcon,1,0);
                        }
                    }

                    // adds the frame to the view
                    frame.Content = grid;
                    // The card is added in the order of dat, so the list order is whatever the App
                    // query returned.
                    mainStack.Children.Add(frame);
                }
                // treturns user back to the top of the page
                SessionScroll.ScrollToAsync(0, 0, false);
                // changes the session range display
                sessionRangeText.Text = dat.Min(s => s.SessionNumber).ToString() + " - " + dat.Max(s => s.SessionNumber).ToString();
            }
            catch (Exception)
            {
            }
        }

        // Sets the stats page with the current view
        void SetupStatsPage()
        {
            // clears view
            mainStack.Children.Clear();

            // Same card building as AppendSessions, but it also sets the paging buttons, and
            // exceptions here are swallowed too.
            try
            {
                // for every session that was found
                foreach (StatsData data in currentView)
                {
                    // create a new frame to display
                    Frame frame = new Frame();

                    Grid grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var tgr = new TapGestureRecognizer();
                    tgr.Tapped += OnTapped;

                    frame.GestureRecognizers.Add(tgr);

                    StackLayout innerFrame = new StackLayout();
                    Label label1 = new Label();
                    if (!string.IsNullOrEmpty(data.SessionTitle))
                    {
                        label1.Text = "Session #" + data.SessionNumber + data.SessionTitle;
                    }
                    else
                    {
                        label1.Text = "Session #" + data.SessionNumber;
                    }
                    label1.FontSize = dpi / 21f;
                    label1.FontAttributes = FontAttributes.Bold;

                    Label label2 = new Label();
                    label2.Text = data.DateAndTimeCompleted.ToLocalTime().ToString("yyyy-MM-dd") + " | " + data.DateAndTimeCompleted.ToLocalTime().ToString("hh:mm:ss tt");
                    label2.FontSize = dpi / 26f;

                    Label label3 = new Label();
                    label3.Text = "Peak RPM: " + data.PeakRPM;
                    label3.FontSize = dpi / 26f;
                    innerFrame.Children.Add(label1);
                    innerFrame.Children.Add(label2);
                    innerFrame.Children.Add(label3);
                    grid.Children.Add(innerFrame, 0, 0);

                    if (data.HasNotes)
                    {
                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            CachedImage noteIcon = new CachedImage()
                            {
                                HorizontalOptions = LayoutOptions.End,
                                VerticalOptions = LayoutOptions.Center,
                                WidthRequest = 40,
                                HeightRequest = 40,
                                CacheDuration = TimeSpan.FromDays(30),
                                DownsampleToViewSize = true,
                                RetryCount = 0,
                                RetryDelay = 250,
                                BitmapOptimizations = true,
                                Source = "noteicon.png",
                                Opacity = 1
                            };

                            grid.Children.Add(noteIcon, 1, 0);
                        }
                        else if (Device.RuntimePlatform == Device.Android)
                        {
                            CachedImage noteIcon = new CachedImage()
                            {
                                HorizontalOptions = LayoutOptions.End,
                                VerticalOptions = LayoutOptions.Center,
                                WidthRequest = 40,
                                HeightRequest = 40,
                                CacheDuration = TimeSpan.FromDays(30),
                                DownsampleToViewSize = true,
                                RetryCount = 0,
                                RetryDelay = 250,
                                BitmapOptimizations = true,
                                Source = "noteicon.png",
                                Opacity = .8
                            };

                            grid.Children.Add(noteIcon, 1, 0);
                        }
                    }

                    // adds the frame to the view
                    frame.Content = grid;
                    mainStack.Children.Add(frame);
                }
                // A view of fewer than 50 sessions disables both buttons, e.g. 30 sessions leaves
                // no paging. With 50 or more, next is enabled and previous keeps its current
                // state.
                if(currentView.Count < 50)
                {
                    nextBtn.IsEnabled = false;
                    previousBtn.IsEnabled = false;
                }
                else
                {
                    nextBtn.IsEnabled = true;
                }
                // treturns user back to the top of the page
                SessionScroll.ScrollToAsync(0, 0, false);
                // Guarded because Min and Max throw on an empty view, such as an empty date range.
                if (currentView.Count > 0)
                {
                    // changes the session range display
                    sessionRangeText.Text = currentView.Min(s => s.SessionNumber).ToString() + " - " + currentView.Max(s => s.SessionNumber).ToString();
                }

            }
            catch (Exception)
            {
            }
        }

        void OnTapped(object sender, EventArgs e)
        {
            // Walks the card layout built in SetupStatsPage and AppendSessions back to the title
            // label. Any change to that layout makes these casts return null and throw.
            Label tempLabel = (((sender as Frame).Content as Grid).Children[0] as StackLayout).Children[0] as Label;

            // The flag makes OnAppearing keep the current list when the user returns from the day
            // page.
            App.StatsPageShown = true;
            // Takes the first run of digits in the title, e.g. "Session #42" gives 42. The code
            // below reads t[0], so the lookup must return at least one entry.
            List<StatsData> t = App.GetSessionsByNumber(int.Parse(Regex.Match(tempLabel.Text, @"\d+").Value));
            string title = "";
            if (string.IsNullOrEmpty(t[0].SessionTitle))
            {
                title = "Session #" + t[0].SessionNumber;
            }
            else
            {
                title = "Session #" + t[0].SessionNumber + t[0].SessionTitle;
            }

            // The title is built the same way as the card title, and the page Title repeats the
            // card's date and time format.
            var dayPage = new StatsDayPage(t, false, title)
            {
                Title = t[0].DateAndTimeCompleted.ToLocalTime().ToString("yyyy-MM-dd") + " | " + t[0].DateAndTimeCompleted.ToLocalTime().ToString("hh:mm:ss tt")
            };
             // The push is not awaited, so this handler returns before navigation finishes.
             Navigation.PushAsync(dayPage);
        }

        // updates the view with the most recent sessions
        protected override void OnAppearing()
        {
            // Three cases follow: back from the day page with nothing deleted, after a deletion,
            // or a fresh arrival.
            base.OnAppearing();

            // shows when a user comes back by the back button
            if(App.StatsPageShown && !App.SessionDeleted)
            {
                // Clearing the flag means the next OnAppearing without a tap reloads the latest
                // sessions. Returning early keeps the list and scroll position as they were.
                App.StatsPageShown = false;
                return;
            }
            else if (App.SessionDeleted)
            {
                // After a deletion the list is refetched with GetNextSessions(2). The paging
                // buttons pass 0 and 1.
                currentView = App.GetNextSessions(2);
            }
            else
            {
                // A fresh arrival starts at the newest sessions, so there is no earlier page to go
                // back to and previous is disabled.
                currentView = App.GetLatestSessions();
                previousBtn.IsEnabled = false;
            }
            // Reset before drawing so that next is not blocked by a stale last-page flag.
            App.SessionDeleted = false;
            App.LastSessionDisplayed = false;
            App.ResetIdleTimer();

            // The range text is set here and again inside SetupStatsPage when the view is not
            // empty.
            if (currentView.Count == 0)
            {
                sessionRangeText.Text = "No sessions available";
            }
            else
            {
                // changes the session range display
                sessionRangeText.Text = currentView.Min(s => s.SessionNumber).ToString() + " - " + currentView.Max(s => s.SessionNumber).ToString();
            }
            SetupStatsPage();
        }

        // disallows nav back
        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back button, so this page never navigates back
            // by it.
            return true;
        }

        // date range selected
        void endDate_Unfocused(object sender, FocusEventArgs e)
        {
            // The filter runs only when the end picker loses focus. Changing the start date alone
            // does not refresh the list.
            currentView = App.GetSessionDateRange(startDate.Date,endDate.Date);

            if (currentView.Count == 0)
            {
                // The alert is posted to the main thread. SetupStatsPage still runs and clears the
                // list.
                Device.BeginInvokeOnMainThread(() =>
                {
                    DisplayAlert("No Data", "No sessions found in that date range", "OK");
                });
            }
            SetupStatsPage();
        }

        // changes the view between date selection and regular sessions viewing
        void dateFilter_Clicked(object sender, EventArgs e)
        {
            try
            {
                // When the date panel is open, closing it restores the latest sessions and the
                // paging controls. When it is closed, opening it hides paging and empties the list
                // until a range is chosen.
                if (dateOptions.IsVisible == true)
                {
                    pageStack.IsVisible = true;
                    currentView = App.GetLatestSessions();
                    // Cleared so that next can page again from the newest sessions.
                    App.LastSessionDisplayed = false;
                    SetupStatsPage();
                    dateOptions.IsVisible = false;
                }
                else
                {
                    pageStack.IsVisible = false;
                    mainStack.Children.Clear();
                    dateOptions.IsVisible = true;
                }
            }
            catch(Exception)
            {
            }
        }

        void previousBtn_clicked(object sender, EventArgs e)
        {
            // Leaving the last page is always possible going back, so next is enabled before the
            // first-page check.
            App.LastSessionDisplayed = false;
            nextBtn.IsEnabled = true;
            // Already at the first page: nothing is fetched, and the list is left unchanged.
            if (App.FirstSessionDisplayed) { return; }

            // A local list, so the currentView field and SetupStatsPage's paging rule are not
            // updated.
            List<StatsData> currentView = App.GetNextSessions(1);

            AppendSessions(currentView);
            // The flag is read again because the fetch above can set it. When it is set, the shown
            // page is the first one.
            if (App.FirstSessionDisplayed)
            {
                previousBtn.IsEnabled = false;
            }
        }

        void nextBtn_clicked(object sender, EventArgs e)
        {
            // Mirror of previous: moving forward always makes previous usable and clears the
            // first-page flag.
            previousBtn.IsEnabled = true;
            App.FirstSessionDisplayed = false;
            if (App.LastSessionDisplayed) { return; }

            // Argument 0 fetches the next page in this direction. The result goes to a local, not
            // the currentView field.
            List<StatsData> currentView = App.GetNextSessions(0);

            AppendSessions(currentView);
            // Checked after the fetch, which can mark the end of the sessions, so next is disabled
            // on the final page.
            if (App.LastSessionDisplayed)
            {
                nextBtn.IsEnabled = false;
            }
        }
    }
}
