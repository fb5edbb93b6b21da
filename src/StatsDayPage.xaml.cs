/*
 * Shows one session's swing statistics, split by direction, with summary figures and a per-set
 * grid for each direction. The constructor splits the incoming list into clockwise (Direction 1)
 * and counter-clockwise (Direction 0) lists, scales fonts from the device DPI and fills the
 * summary labels once through FillBottom. The segment control then switches between FillCW and
 * FillCCW, which rebuild the per-set grid from the full list each time. Toolbar handlers open
 * notes for the session or delete it, and OnAppearing picks up a replacement title through flags
 * on App.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;
using Acr.UserDialogs;
using Telerik.XamarinForms.Input;
using Realms;

namespace TopSpinApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StatsDayPage : ContentPage
    {
        /// <summary>
        /// Sets with Direction 1; FillBottom reads only these and the counter-clockwise list, so an
        /// entry with any other Direction value counts in neither summary.
        /// </summary>
        List<StatsData> cwDat = new List<StatsData>();
        List<StatsData> ccwDat = new List<StatsData>();
        /// <summary>
        /// The full list in its given order, kept because the per-set grids number sets by their
        /// position here and delete and edit read its first entry.
        /// </summary>
        List<StatsData> statsIn = new List<StatsData>();
        float dpi;

        public StatsDayPage(List<StatsData> s, bool fromTrain, string title)
        {
            NavigationPage.SetHasNavigationBar(this, true);
            NavigationPage.SetBackButtonTitle(this, "");
            statsIn = s;
            // FindAll builds new lists, so the filters run only once, here, and later changes to
            // the caller's list do not reach them.
            cwDat = s.FindAll(r => r.Direction == 1);//Clock wise stats
            ccwDat = s.FindAll(r => r.Direction == 0);//Counter wise stats
            ToolbarItem closeBtn = new ToolbarItem
            {
                Text = "Close",
            };

            // The Close item appears only on iOS and only when the page came from training; its
            // handler pops a modal, so in that case the page is expected to be shown modally.
            if (Device.RuntimePlatform == Device.iOS)
            {
                if (fromTrain)
                    ToolbarItems.Add(closeBtn);
            }
			InitializeComponent();
			dpi = App.DeviceDPI;
            // Font sizes scale with density: at 420 dpi the summary values get 420 / 21 = 20, the
            // headings below 420 / 26 ≈ 16.2, and grid cells later 420 / 19 ≈ 22.1.
            cwBP.FontSize = dpi / 21; cwBT.FontSize = dpi / 21; cwAP.FontSize = dpi / 21; cwAT.FontSize = dpi / 21;
            ccwBP.FontSize = dpi / 21; ccwBT.FontSize = dpi / 21; ccwAP.FontSize = dpi / 21; ccwAT.FontSize = dpi / 21;
            bp.FontSize = dpi / 26; bt.FontSize = dpi / 26; ap.FontSize = dpi / 26; at.FontSize = dpi / 26;
            cwLbl.FontSize = dpi / 21; ccwLbl.FontSize = dpi / 21;
            App.ResetIdleTimer();  //reset idle timer
		    
            closeBtn.Clicked += (sender,e) =>{
                Navigation.PopModalAsync();

            };
            // The summary is filled once here; it does not change when the segment changes.
            FillBottom();
            titleLbl.Text = title;
            // Index 0 is the segment that segmentControl_SelectionChanged maps to the clockwise
            // grid.
            segmentControl.SelectedIndex = 0;
        }

        /// <summary>
        /// Left empty; nothing is done with the event.
        /// </summary>
        public void Handle_ValueChanged(object o, EventArgs e)
        {
        }

        /// <summary>
        /// When the App flag is set, the title is replaced with App.NewStatsTitle and the flag is
        /// cleared, so the new title is applied once for each time the flag is raised.
        /// </summary>
        protected override void OnAppearing()
        {
            try
            {
                if (App.UpdateStatsTitle)
                {
                    App.UpdateStatsTitle = false;
                    titleLbl.Text = App.NewStatsTitle;
                }
            }
            catch (Exception ex) { }
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// The try covers only queuing the callback; the code inside the lambda runs later on the
        /// main thread, outside this catch.
        /// </summary>
        async void delBtn_Clicked(object sender, EventArgs e)
        {
            try
            {
                Device.BeginInvokeOnMainThread(async () =>
                   {
                       var seshRes = await DisplayAlert("Delete Session", "Are you sure you want to delete this session? All data will be erased", "Yes", "No");

                       if (seshRes)
                       {
                           // The session is identified by the first entry's SessionNumber, so all
                           // entries are taken to belong to one session; an empty list would throw
                           // here.
                           App.DeleteSessions(statsIn[0].SessionNumber);
                           // The flag is set before the pop so it is already true when the
                           // previous page appears.
                           App.SessionDeleted = true;
                           await Navigation.PopAsync();
                       }
                   });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Computes per direction the peak RPM, the best (shortest) time, the average RPM and the
        /// average time, and writes them to the summary labels; a direction with no sets keeps all
        /// zeros.
        /// </summary>
        public void FillBottom()
        {
            try
            {
                double max = 0, bestTim = 0, avgRpm = 0, avgTim = 0,
                       cMax = 0, cBestTim = 0, cAvgRpm = 0, cAvgTim = 0,
                       tim = 0;
                int swings = 0;
                if (cwDat.Count > 0)
                {
                    // Total revolutions assume every set in the direction has the first set's
                    // Revs: three sets of 10 revs give 30 swings.
                    swings = cwDat[0].Revs * cwDat.Count;
                    foreach (var stat in cwDat)
                        tim = tim + stat.TimeElapsed;
                    max = cwDat.Max(s => s.PeakRPM);
                    // Swings divided by total seconds, times 60: 30 revs over 5 + 6 + 7 = 18 s
                    // gives 30 / 18 * 60 = 100 RPM. Because tim is a double, the division is not
                    // integer division.
                    avgRpm = swings / tim * 60;
                    bestTim = cwDat.Min(s => s.TimeElapsed);
                    avgTim = cwDat.Average(s => s.TimeElapsed);
                }
                if (ccwDat.Count > 0)
                {
                    swings = ccwDat[0].Revs * ccwDat.Count;
                    // The running total is reset because the clockwise branch above used the same
                    // variable.
                    tim = 0;
                    foreach (var stat in ccwDat)
                        tim = tim + stat.TimeElapsed;
                    cMax = ccwDat.Max(s => s.PeakRPM);
                    cAvgRpm = swings / tim * 60;
                    cBestTim = ccwDat.Min(s => s.TimeElapsed);
                    cAvgTim = ccwDat.Average(s => s.TimeElapsed);
                }
                // With a single set whose computed average is zero, the value stored on that set
                // is shown instead.
                if (cwDat.Count == 1 && avgRpm == 0)
                    avgRpm = cwDat[0].AverageRPM;
                if (cwDat.Count == 1 && avgTim == 0)
                    avgTim = cwDat[0].TimeElapsed;
                if (ccwDat.Count == 1 && cAvgRpm == 0)
                    cAvgRpm = ccwDat[0].AverageRPM;
                if (ccwDat.Count == 1 && cAvgTim == 0)
                    cAvgTim = ccwDat[0].TimeElapsed;

                cwBP.Text = Math.Round(max, 1).ToString();
                cwBT.Text = Math.Round(bestTim, 1).ToString();
                // The "#.#" format prints nothing for zero, so a zero average shows as empty text
                // while the other fields show "0".
                cwAP.Text = Math.Round(avgRpm, 1).ToString("#.#");
                cwAT.Text = Math.Round(avgTim, 1).ToString();

                ccwBP.Text = Math.Round(cMax, 1).ToString();
                ccwBT.Text = Math.Round(cBestTim, 1).ToString();
                ccwAP.Text = Math.Round(cAvgRpm, 1).ToString("#.#");
                ccwAT.Text = Math.Round(cAvgTim, 1).ToString();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Rebuilds the clockwise grid: rows 0 to 3 hold set number, peak RPM, revs and time,
        /// column 0 holds the row captions, and each clockwise set adds a value column followed by
        /// a thin separator column.
        /// </summary>
        public void FillCW()
        {
            Grid g = new Grid();
            g.ColumnDefinitions.Clear();
            int column = 0;
            // It walks statsIn rather than cwDat so that the set number reflects the position in
            // the whole session: with directions [1, 0, 1] this tab shows sets 1 and 3.
            for (var i = 0; i < statsIn.Count; i++)
            {
                if (statsIn[i].Direction == 1)//clockwise
                {
                    Label setTxt = new Label();
                    Label set = new Label();
                    Label rpmTxt = new Label();
                    Label rpm = new Label();
                    Label reTxt = new Label();
                    Label re = new Label();
                    Label timTxt = new Label();
                    Label tim = new Label();
                    setTxt.Text = "Set #:"; setTxt.FontSize = dpi / 19; set.FontSize = dpi / 19;
                    rpmTxt.Text = "RPM:"; rpmTxt.FontSize = dpi / 19; rpm.FontSize = dpi / 19;
                    reTxt.Text = "Revs:"; reTxt.FontSize = dpi / 19; re.FontSize = dpi / 19;
                    timTxt.Text = "Time:"; timTxt.FontSize = dpi / 19; tim.FontSize = dpi / 19;

                    // Captions are placed in column 0 on every matching set, so each set adds
                    // another copy of them into the same four cells.
                    Grid.SetRow(setTxt, 0);
                    Grid.SetColumn(setTxt, 0);
                    Grid.SetRow(set, 0);
                    Grid.SetRow(rpmTxt, 1);
                    Grid.SetColumn(rpmTxt, 0);
                    Grid.SetRow(rpm, 1);
                    Grid.SetRow(reTxt, 2);
                    Grid.SetColumn(reTxt, 0);
                    Grid.SetRow(re, 2);
                    Grid.SetRow(timTxt, 3);
                    Grid.SetColumn(timTxt, 0);
                    Grid.SetRow(tim, 3);
                    g.Children.Add(setTxt);
                    g.Children.Add(rpmTxt);
                    g.Children.Add(reTxt);
                    g.Children.Add(timTxt);

                    // For set n (counting from 1) the values go in column 2n - 1 and its separator
                    // in column 2n, so the second set uses columns 3 and 4.
                    column++;
                    ColumnDefinition c = new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star),
                    };
                    g.ColumnDefinitions.Add(c);

                    set.Text = (i + 1).ToString();
                    Grid.SetColumn(set, column);
                    g.Children.Add(set);

                    rpm.Text = statsIn[i].PeakRPM.ToString();
                    Grid.SetColumn(rpm, column);
                    g.Children.Add(rpm);

                    re.Text = statsIn[i].Revs.ToString();
                    Grid.SetColumn(re, column);
                    g.Children.Add(re);

                    // Time is shown to two decimals here, against one decimal in the summary.
                    tim.Text = Math.Round(statsIn[i].TimeElapsed, 2).ToString();
                    Grid.SetColumn(tim, column);
                    g.Children.Add(tim);
                    column++;

                    // One separator label is added per row to draw a full-height divider, but only
                    // one ColumnDefinition, on k == 0, is added for that column.
                    for (var k = 0; k < 4; k++)
                    {
                        ColumnDefinition c2 = new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Star),
                        };
                        if (k == 0)
                            g.ColumnDefinitions.Add(c2);
                        Label sep = new Label();
                        // Black at 20% opacity gives a light grey line; the single space gives the
                        // label content so its background is drawn.
                        sep.BackgroundColor = Color.FromRgba(0, 0, 0, 0.2);
                        sep.Text = " ";
                        sep.WidthRequest = 1;
                        sep.Margin = 0;
                        g.RowSpacing = 0;
                        Grid.SetColumn(sep, column);
                        Grid.SetRow(sep, k);
                        g.Children.Add(sep);
                    }
                }
            }
            // The scroll call is not awaited, so the new grid may be set before the scroll to the
            // top finishes.
            SegContent.ScrollToAsync(0,0,false);
            SegContent.Content = g;
        }

        /// <summary>
        /// Same layout as FillCW, built from the sets with Direction 0; set numbers again follow
        /// the position in the full list.
        /// </summary>
        public void FillCCW()
        {
            Grid g = new Grid();
            g.ColumnDefinitions.Clear();
            int column = 0;

            for (var i = 0; i < statsIn.Count; i++)
            {
                if (statsIn[i].Direction == 0)
                {
                    Label setTxt = new Label();
                    Label set = new Label();
                    Label rpmTxt = new Label();
                    Label rpm = new Label();
                    Label reTxt = new Label();
                    Label re = new Label();
                    Label timTxt = new Label();
                    Label tim = new Label();
                    setTxt.Text = "Set #:"; setTxt.FontSize = dpi / 19; set.FontSize = dpi / 19;
                    rpmTxt.Text = "RPM:"; rpmTxt.FontSize = dpi / 19; rpm.FontSize = dpi / 19;
                    reTxt.Text = "Revs:"; reTxt.FontSize = dpi / 19; re.FontSize = dpi / 19;
                    timTxt.Text = "Time:"; timTxt.FontSize = dpi / 19; tim.FontSize = dpi / 19;

                    Grid.SetRow(setTxt, 0);
                    Grid.SetColumn(setTxt, 0);
                    Grid.SetRow(set, 0);
                    Grid.SetRow(rpmTxt, 1);
                    Grid.SetColumn(rpmTxt, 0);
                    Grid.SetRow(rpm, 1);
                    Grid.SetRow(reTxt, 2);
                    Grid.SetColumn(reTxt, 0);
                    Grid.SetRow(re, 2);
                    Grid.SetRow(timTxt, 3);
                    Grid.SetColumn(timTxt, 0);
                    Grid.SetRow(tim, 3);
                    g.Children.Add(setTxt);
                    g.Children.Add(rpmTxt);
                    g.Children.Add(reTxt);
                    g.Children.Add(timTxt);

                    column++;
                    ColumnDefinition c = new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star),
                    };
                    g.ColumnDefinitions.Add(c);

                    set.Text = (i + 1).ToString();
                    Grid.SetColumn(set, column);
                    g.Children.Add(set);

                    rpm.Text = statsIn[i].PeakRPM.ToString();
                    Grid.SetColumn(rpm, column);
                    g.Children.Add(rpm);

                    re.Text = statsIn[i].Revs.ToString();
                    Grid.SetColumn(re, column);
                    g.Children.Add(re);

                    tim.Text = Math.Round(statsIn[i].TimeElapsed, 2).ToString();
                    Grid.SetColumn(tim, column);
                    g.Children.Add(tim);
                    column++;

                    for (var k = 0; k < 4; k++)
                    {
                        ColumnDefinition c2 = new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Star),
                        };
                        if (k == 0)
                            g.ColumnDefinitions.Add(c2);
                        Label sep = new Label();
                        sep.BackgroundColor = Color.FromRgba(0, 0, 0, 0.2);
                        sep.Text = " ";
                        sep.WidthRequest = 1;
                        sep.Margin = 0;
                        g.RowSpacing = 0;
                        Grid.SetColumn(sep, column);
                        Grid.SetRow(sep, k);
                        g.Children.Add(sep);
                    }
                }

            }
            SegContent.ScrollToAsync(0,0, false);
            SegContent.Content = g;
        }

        /// <summary>
        /// The loop always breaks on its first pass, and both branches open NotesPage for the first
        /// entry; with an empty list nothing opens.
        /// </summary>
        private void editBtn_Clicked(object sender, EventArgs e)
        {
            try
            {
                foreach (var h in statsIn)
                {
                    if (!string.IsNullOrEmpty(h.Notes))
                    {
                        Navigation.PushModalAsync(new NotesPage(h));
                        break;
                    }
                    else
                    {
                        Navigation.PushModalAsync(new NotesPage(statsIn[0]));
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Index 0 shows the clockwise grid and index 1 the counter-clockwise grid; any other index
        /// leaves the current content in place.
        /// </summary>
        private void segmentControl_SelectionChanged(object sender, Telerik.XamarinForms.Common.ValueChangedEventArgs<int> e)
        {
            switch (e.NewValue)
            {
                case 0:
                    // The scroll is started before the grid is rebuilt and is not awaited; each
                    // Fill method then scrolls to the top again without animation.
                    SegContent.ScrollToAsync(0,0,true);
                    FillCW();
                    break;
                case 1:
                    SegContent.ScrollToAsync(0,0,true);
                    FillCCW();
                    break;
            }
        }
	}
}
