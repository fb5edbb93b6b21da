// Stand-in for the Acr.UserDialogs package: ShowLoading puts its message on the screen until HideLoading.
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public class UserDialogs
    {
        public static UserDialogs Instance { get; } = new UserDialogs();

        public void ShowLoading(string title)
        {
            Phone.Loading = title;
        }

        public void HideLoading()
        {
            Phone.Loading = null;
        }
    }
}
