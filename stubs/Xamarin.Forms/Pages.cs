// Stand-in for Xamarin.Forms: the application, the pages and navigation. The page on screen and
// the alerts are the text screen's (Phone); one modal stack serves the whole app, as on a phone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public class Application : Element
    {
        Page mainPage;

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public Page MainPage
        {
            get { return mainPage; }
            set
            {
                mainPage = value;
                Phone.ScreenChanged();
            }
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }
    }

    public interface INavigation
    {
        IReadOnlyList<Page> ModalStack { get; }
        IReadOnlyList<Page> NavigationStack { get; }
        Task PushAsync(Page page);
        Task<Page> PopAsync();
        Task PushModalAsync(Page page);
        Task<Page> PopModalAsync();
        void RemovePage(Page page);
    }

    public class Page : VisualElement
    {
        internal NavigationPage NavHost;
        internal bool HasNavigationBar = true;
        internal bool HasBackButton = true;
        internal string BackButtonTitle;

        public string Title { get; set; }
        public string Icon { get; set; }
        public string BackgroundImage { get; set; }
        public Thickness Padding { get; set; }
        public IList<ToolbarItem> ToolbarItems { get; } = new List<ToolbarItem>();
        public INavigation Navigation => new NavigationProxy(this);

        public Task DisplayAlert(string title, string message, string cancel)
        {
            return Phone.ShowAlert(title, message, cancel);
        }

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            return await Phone.ShowAlert(title, message, accept, cancel) == 0;
        }

        public async Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            var all = buttons.Concat(new[] { destruction, cancel }).ToArray();
            return all[await Phone.ShowAlert(title, null, all)];
        }

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        // Unhandled by the page: its navigation stack pops, else a page shown modally is closed.
        protected virtual bool OnBackButtonPressed()
        {
            if (NavHost != null && NavHost.Stack.Count > 1)
            {
                NavHost.Pop();
                return true;
            }
            return Phone.CloseModal(NavHost ?? this);
        }

        public bool SendBackButtonPressed()
        {
            return OnBackButtonPressed();
        }

        internal void SendAppearing()
        {
            OnAppearing();
        }

        internal void SendDisappearing()
        {
            OnDisappearing();
        }
    }

    [ContentProperty("Content")]
    public class ContentPage : Page
    {
        public View Content { get; set; }

        internal override IEnumerable<Element> Kids => Content == null ? base.Kids : new Element[] { Content };
    }

    public class NavigationPage : Page
    {
        internal readonly List<Page> Stack = new List<Page>();

        public NavigationPage(Page root)
        {
            Push(root);
        }

        public Page CurrentPage => Stack.LastOrDefault();

        public static void SetHasNavigationBar(Page page, bool value)
        {
            page.HasNavigationBar = value;
        }

        public static void SetHasBackButton(Page page, bool value)
        {
            page.HasBackButton = value;
        }

        // The title of the back button on the page pushed after this one (iOS shows it; Android an arrow).
        public static void SetBackButtonTitle(Page page, string value)
        {
            page.BackButtonTitle = value;
        }

        internal void Push(Page page)
        {
            page.NavHost = this;
            Stack.Add(page);
            Phone.ScreenChanged();
        }

        internal Page Pop()
        {
            if (Stack.Count < 2)
            {
                return null;
            }
            var top = Stack[Stack.Count - 1];
            Stack.RemoveAt(Stack.Count - 1);
            Phone.ScreenChanged();
            return top;
        }
    }

    public class TabbedPage : Page
    {
        Page currentPage;

        public IList<Page> Children { get; } = new List<Page>();

        public Page CurrentPage
        {
            get { return currentPage ?? Children.FirstOrDefault(); }
            set
            {
                currentPage = value;
                Phone.ScreenChanged();
            }
        }
    }

    class NavigationProxy : INavigation
    {
        readonly Page page;

        public NavigationProxy(Page page)
        {
            this.page = page;
        }

        NavigationPage Host => page as NavigationPage ?? page.NavHost;

        public IReadOnlyList<Page> ModalStack => Phone.Modals();

        public IReadOnlyList<Page> NavigationStack => Host?.Stack.ToArray() ?? new Page[0];

        /// <summary>
        /// Without a NavigationPage around the page, Host is null and this throws
        /// NullReferenceException, whereas Xamarin.Forms on Android throws
        /// InvalidOperationException asking for a NavigationPage. The task is already complete
        /// because no animation plays.
        /// </summary>
        public Task PushAsync(Page newPage)
        {
            Host.Push(newPage);
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync()
        {
            return Task.FromResult(Host.Pop());
        }

        public Task PushModalAsync(Page newPage)
        {
            Phone.PushModal(newPage);
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync()
        {
            return Task.FromResult(Phone.PopModal());
        }

        public void RemovePage(Page oldPage)
        {
            Host.Stack.Remove(oldPage);
            Phone.ScreenChanged();
        }
    }
}
