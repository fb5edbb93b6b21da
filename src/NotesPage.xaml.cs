/*
 * Lets the user view and edit one session's title and notes, labelled with its session number, and
 * writes both back through App. Saving runs both when the close button is tapped and when the page
 * disappears, so a close usually saves twice. Typing past 30 characters in the title trims it and
 * shows an alert.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TopSpinApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotesPage : ContentPage
    {
        /// <summary>
        /// Kept from the constructor so that later saves target the session this page opened with.
        /// </summary>
        private int sessionNum;

        public NotesPage(StatsData session)
        {
            InitializeComponent();
            sessionNum = session.SessionNumber;
            if (Device.RuntimePlatform == Device.iOS)
            {
                // On iOS only, pushes the whole grid down 28 units from the top.
                allGrid.Margin = new Thickness(0, 28, 0, 0);
            }
            try
            {
                seshNumLbl.Text = "Session #" + session.SessionNumber; 
                if (!String.IsNullOrEmpty(session.SessionTitle))
                {
                    titleField.Text = session.SessionTitle;
                }
                if (!String.IsNullOrEmpty(session.Notes))
                {
                    notesField.Text = session.Notes;
                }

            }
            catch (Exception e)
            { }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            SaveTitleAndNotes();
        }

        void closeBtn_Clicked(object sender, EventArgs e)
        {
            SaveTitleAndNotes();
            Device.BeginInvokeOnMainThread(() =>
            {
            	try
            	{
					Navigation.PopModalAsync();
            	}
            	catch(Exception error){}
            });
        }

        void SaveTitleAndNotes()
        {
            try
            {
                // Example: "  Serve drills" becomes "Serve drills", is stored as " Serve drills",
                // and "Session #4 Serve drills" becomes the new stats title.
                titleField.Text = titleField.Text.TrimStart();
                string newTitle = seshNumLbl.Text + " " + titleField.Text;
                App.UpdateSessionTitle(" " + titleField.Text, sessionNum);
                // Sets a flag and the full label text in App for other code to read.
                App.UpdateStatsTitle = true;
                App.NewStatsTitle = newTitle;
                App.UpdateSessionNotes(notesField.Text, sessionNum);
            }
            catch (Exception error){}
        }

        void titleField_TextChanged(object sender, TextChangedEventArgs e)
        {
            Entry entry = sender as Entry;

            // cap session title at 30 chars
            string title = entry.Text;
            if (title.Length > 30)
            {
                // Setting the text raises TextChanged again, but the length is then 30, so it does
                // not loop.
                title = title.Remove(30);
                entry.Text = title;
                Device.BeginInvokeOnMainThread(() 
					=> this.DisplayAlert("Max length", "Maximum title length is 30 characters", "OK") );
            }
        }
    }
}
