/*
 * Builds a help screen that lists four topics and, when one is picked, rebuilds the helpText
 * container with explanation labels and illustration images for that topic. The constructor sizes
 * the labels from the device DPI, loads the XAML, fills topicList with HelpTopic items and wires
 * the selection handler and a "Version" toolbar button. The five Label fields are created by field
 * initializers, so they already exist when the constructor sets their font sizes. The same label
 * instances are shared by every topic and are re-filled on each selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TopSpinApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HelpPage : ContentPage
    {
        /// <summary>
        /// Copy of App.DeviceDPI taken in the constructor and used only to scale the label font
        /// sizes.
        /// </summary>
        float dpi;

        public HelpPage()
        {
            ToolbarItem tb = new ToolbarItem();
            tb.Text = "Version";
            ToolbarItems.Add(tb);

            NavigationPage.SetHasNavigationBar(this, true);
            NavigationPage.SetHasBackButton(this, true);
            dpi = App.DeviceDPI;

            // Font size scales with screen density, e.g. a DPI of 260 gives 260/26 = 10.
            helpLabel1.FontSize = (dpi/26);
            helpLabel2.FontSize = (dpi/26);
            helpLabel3.FontSize = (dpi/26);
            helpLabel4.FontSize = (dpi/26);
            helpLabel5.FontSize = (dpi/26);

            InitializeComponent();

            List<HelpTopic> helpList = new List<HelpTopic>();
            // The list is bound before the topics are added, but all four are added inside the
            // constructor, before the page is shown.
            topicList.ItemsSource = helpList;
            HelpTopic topic1 = new HelpTopic();
            HelpTopic topic2 = new HelpTopic();
            HelpTopic topic3 = new HelpTopic();
            HelpTopic topic4 = new HelpTopic();
            topic1.Title = "Connecting to Helmet";
            // Idx, not the position in the list, decides which branch of HelpSelected builds the
            // content.
            topic1.Idx = 1;
            
            topic2.Title = "Routine Settings and Training";
            topic2.Idx = 2;
            
            topic3.Title = "Statistics";
            topic3.Idx = 3;
            
            topic4.Title = "Miscellaneous";
            topic4.Idx = 4;
            

            helpList.Add(topic1);
            helpList.Add(topic2);
            helpList.Add(topic3);
            helpList.Add(topic4);
            
            // Handlers are attached last, so selection and button events only arrive once the list
            // and toolbar are fully set up.
            this.topicList.ItemSelected += HelpSelected;
            tb.Clicked += version_ClickedAsync;
        }
        /// <summary>
        /// Plain item type for topicList; HelpSelected handles Idx values 1 to 4, and any other
        /// value leaves the current help content as it is.
        /// </summary>
        public class HelpTopic
        {
            private string _title;
            private int _idx;
            public string Title
            {
                set { _title = value; }
                get { return _title; }
            }

            public int Idx
            {
                set { _idx = value; }
                get { return _idx; }
            }
        }

        /// <summary>
        /// Shared across topics: each branch of HelpSelected clears helpText before adding them
        /// again, so a label is never added while it is still a child from a previous selection.
        /// </summary>
        Label helpLabel1 = new Label();
        Label helpLabel2 = new Label();
        Label helpLabel3 = new Label();
        Label helpLabel4 = new Label();
        Label helpLabel5 = new Label();

        protected override void OnDisappearing()
        {
            // On Android, if this page is still the top of the navigation stack when it
            // disappears, it is popped. The pop is not awaited, so base handling runs straight
            // away.
            if (Device.RuntimePlatform == Device.Android && Navigation.NavigationStack.LastOrDefault() == this)
                Navigation.PopAsync();
            base.OnDisappearing();
        }
        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        private void HelpSelected(Object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                // Returns early when the selection has been cleared, including the clear done in
                // the catch block below.
                if (topicList.SelectedItem == null) return;
                // If the item is not a HelpTopic, selected is null and the next line throws, which
                // lands in the catch and clears the selection.
                HelpTopic selected = e.SelectedItem as HelpTopic;
                if (selected.Idx == 1)
                {
                    helpText.Children.Clear();

                    helpLabel1.Text = "On launch of application, it will try to connect to the previous helmet used." + Environment.NewLine + Environment.NewLine +
                    "If previous helmet used isn't present you will be prompted to select a new helmet." + Environment.NewLine + Environment.NewLine + "If the device does not appear on the Settings page, press 'Rescan' to search for new helmets.";
                    helpText.Children.Add(helpLabel1);
                }
                else if (selected.Idx == 2)
                {
                    helpText.Children.Clear();

                    helpLabel1.Text = "The routine will begin in the clockwise direction unless changed in the selector on the Train page." + Environment.NewLine + Environment.NewLine;
                    
                    
                    // One 80-unit row with two equal star columns. The clockwise image is aligned
                    // End in column 0 and the counter-clockwise image Start in column 1, so the
                    // two arrows meet at the centre.
                    Grid grid = new Grid() { HorizontalOptions = LayoutOptions.Center};
                    ColumnDefinition colDef1 = new ColumnDefinition
                    {
                        Width = GridLength.Star
                    };
                    RowDefinition rowDef1 = new RowDefinition { Height = 80 };
                    
                    grid.RowDefinitions.Add(rowDef1);

                    
                    grid.ColumnDefinitions.Add(colDef1);
                    grid.ColumnDefinitions.Add(colDef1);

                    Image cwImage = new Image { Source = "topspin_cw.png", HorizontalOptions = LayoutOptions.End };
                    Grid.SetRow(cwImage, 0);
                    Grid.SetColumn(cwImage, 0);
                    Image ccwImage = new Image { Source = "topspin_ccw.png", HorizontalOptions = LayoutOptions.Start };
                    Grid.SetRow(ccwImage, 0);
                    Grid.SetColumn(ccwImage, 1);

                    grid.Children.Add(cwImage);
                    grid.Children.Add(ccwImage);

                    helpLabel2.Text = "The selectors above shows how many sets in each direction you will be doing during your routine. Click on one of the selectors to change how many sets you want to do." + Environment.NewLine + Environment.NewLine;
                    
                    // The fixed 80-unit height matches the grid rows, so all three illustrations
                    // show at the same height.
                    Image repImage = new Image { Source = "topspin_rev.png", HeightRequest = 80, HorizontalOptions = LayoutOptions.Center};
                    helpLabel3.Text = "The selector above shows how many revolutions you will be doing for each set. Click on the selector to change how many revolutions you want to do for each set." + Environment.NewLine + Environment.NewLine;

                    Grid grid2 = new Grid() { HorizontalOptions = LayoutOptions.Center };
                    ColumnDefinition colDef2 = new ColumnDefinition
                    {
                        Width = GridLength.Star
                    };

                    RowDefinition rowDef2 = new RowDefinition { Height = 80 };

                    grid2.RowDefinitions.Add(rowDef2);


                    grid2.ColumnDefinitions.Add(colDef2);
                    grid2.ColumnDefinitions.Add(colDef2);

                    Image dirImage = new Image { Source = "topspin_cw.png", HorizontalOptions = LayoutOptions.End };
                    Grid.SetRow(dirImage, 0);
                    Grid.SetColumn(dirImage, 0);
                    // Same pair as the first grid, but the counter-clockwise arrow is dimmed to
                    // 0.25 opacity to show what the highlighted current direction looks like.
                    Image dirImage2 = new Image { Source = "topspin_ccw.png", HorizontalOptions = LayoutOptions.Start, Opacity = 0.25 };
                    Grid.SetRow(dirImage2, 0);
                    Grid.SetColumn(dirImage2, 1);

                    grid2.Children.Add(dirImage);
                    grid2.Children.Add(dirImage2);

                    helpLabel4.Text = "The highlighted arrow and set text shows " +
                    "which direction you should be going for the current set.";
                    
                    // The order of these Add calls sets the order in which text and images appear:
                    // each label describes the illustration added just before it.
                    helpText.Children.Add(helpLabel1);
                    helpText.Children.Add(grid);
                    helpText.Children.Add(helpLabel2);
                    helpText.Children.Add(repImage);
                    helpText.Children.Add(helpLabel3);
                    helpText.Children.Add(grid2);
                    helpText.Children.Add(helpLabel4);
                }
                else if (selected.Idx == 3)
                {
                    helpText.Children.Clear();
                    // CenterAndExpand centres the icon and lets it take up the spare space in the
                    // container.
                    Image calImage = new Image { Source = "cal_icon.png", HeightRequest = 80, HorizontalOptions = LayoutOptions.CenterAndExpand };
                    helpLabel1.Text = "The icon above can be used to select a date range of previous set information you would like to see." + Environment.NewLine +
                    Environment.NewLine + "By default, Stats shows your last 10 sessions.";

                    helpText.Children.Add(calImage);
                    helpText.Children.Add(helpLabel1);
                }
                else if (selected.Idx == 4)
                {
                    helpText.Children.Clear();
                    helpLabel1.Text = "You can charge the helmet by plugging a micro USB into the available slot on the helmet." + Environment.NewLine + Environment.NewLine +
                    "You can reset the helmet by holding the Bluetooth button on the helmet." + Environment.NewLine + Environment.NewLine +
                    "Green lights on helmet show its charge level. If the lights are red the battery is below 15% charge.";
                    helpText.Children.Add(helpLabel1);
                }
            }
            catch (Exception) {
                // Any exception while building content clears the list selection instead of
                // crashing. Setting it to null raises ItemSelected again, and that call returns at
                // the null check.
                topicList.SelectedItem = null;
                return;
            }
        }
        async void version_ClickedAsync(Object sender, EventArgs e)
        {
            // The alert is posted to the UI thread and is not awaited, so the handler returns at
            // once. Only iOS and Android have a branch, and each shows its own version text; any
            // other platform shows nothing.
            Device.BeginInvokeOnMainThread(() => {
                if (Device.RuntimePlatform == Device.iOS)
                    DisplayAlert("Version Number", "v1.12" + "\n" + "Build date: July 20, 2018", "OK");
                    
                else if (Device.RuntimePlatform == Device.Android)
                   DisplayAlert("Version Number", "v1.45" + "\n" + "Build date: July 20, 2018", "OK");
            });
        }
        private static string GetBuildDate()
        {
            // Returns the build date string kept by BuildMetadata. The toolbar alert does not use
            // it and shows its own literal text.
            return BuildMetadata.BuildDate;
        }
    }
}
