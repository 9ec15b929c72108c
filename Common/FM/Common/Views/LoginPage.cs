/*
 * Builds the sign-in page in code from entries, a button and an activity indicator, with every
 * value bound to the LoginViewModel it is given. The entries bind their text to the view model's
 * properties, the button runs LoginCommand, and IsBusy drives the indicator. The page therefore
 * holds no state of its own.
 */
using Common.Controls;
using Common.Utilities;
using FM.Common.ViewModels;
using Xamarin.Forms;

namespace FM.Common.Views
{
    /// <summary>The sign-in page: e-mail, password and server, and the button that signs in.</summary>
    public class LoginPage : ExtendedContentPage
    {
        public LoginPage(LoginViewModel viewModel)
        {
            BindingContext = viewModel;
            this.SetBinding(TitleProperty, nameof(LoginViewModel.PageTitle));
            // The navigation bar is hidden, so the page shows no bar or back button.
            NavigationPage.SetHasNavigationBar(this, false);

            var email = new Entry { Placeholder = L.T("E-mail"), Keyboard = Keyboard.Email };
            email.SetBinding(Entry.TextProperty, nameof(LoginViewModel.Email));
            // IsPassword masks the typed characters.
            var password = new Entry { Placeholder = L.T("Password"), IsPassword = true };
            password.SetBinding(Entry.TextProperty, nameof(LoginViewModel.Password));
            var server = new Entry { Placeholder = L.T("Server"), Keyboard = Keyboard.Url };
            server.SetBinding(Entry.TextProperty, nameof(LoginViewModel.Server));
            var login = new Button { Text = L.T("Log in"), BackgroundColor = CalbedexUtil.CalbedexGreenColor, TextColor = Color.White };
            login.SetBinding(Button.CommandProperty, nameof(LoginViewModel.LoginCommand));
            var busy = new ActivityIndicator { Color = CalbedexUtil.CalbedexGreenColor };
            busy.SetBinding(ActivityIndicator.IsRunningProperty, nameof(LoginViewModel.IsBusy));
            // Binding visibility as well as running removes the indicator from the stack layout
            // while nothing is in progress.
            busy.SetBinding(IsVisibleProperty, nameof(LoginViewModel.IsBusy));

            // The scroll view lets the form stay reachable when the keyboard or a small screen
            // leaves too little height.
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Padding = new Thickness(30, 60, 30, 30),
                    Spacing = 15,
                    Children = { email, password, server, login, busy }
                }
            };
        }
    }
}
