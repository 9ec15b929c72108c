/*
 * Checks the fields and the connection, then signs in through WS, whose EndPoint and Session it
 * sets as shared state. The user's cache is made and its settings read before UserData is written,
 * so an account with no module stores nothing and its session is dropped. Every failure becomes
 * one message, shown only after IsBusy is cleared.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Common.Models;
using Common.Utilities;
using Common.ViewModels;
using FM.Common.Caching;
using FM.Service;
using Plugin.Connectivity;
using Xamarin.Forms;

namespace FM.Common.ViewModels
{
    /// <summary>
    /// Sign-in: e-mail, password and the server (offered from the setting FM_SERVER). A sign-in that
    /// succeeds stores the user (UserData), makes and fills the user's cache and raises LoginComplete;
    /// anything else is told to the user and the page stays.
    /// </summary>
    public class LoginViewModel : ViewModelBase
    {
        string email;
        string password;
        string server;

        public event EventHandler LoginComplete;

        public LoginViewModel()
        {
            PageTitle = L.T("Log in");
            // GetEnvironmentVariable gives null when FM_SERVER is unset, so the field then starts
            // empty and must be typed.
            Server = Environment.GetEnvironmentVariable("FM_SERVER");
            LoginCommand = new Command(async () => await Login());
        }

        public string Email
        {
            get => email;
            set => Set(ref email, value);
        }

        public string Password
        {
            get => password;
            set => Set(ref password, value);
        }

        /// <summary>The base URL of the FM server to sign in to.</summary>
        public string Server
        {
            get => server;
            set => Set(ref server, value);
        }

        public ICommand LoginCommand { get; }

        public async Task Login()
        {
            // The command awaits Login, so a second tap during a sign-in returns here without
            // doing anything.
            if (IsBusy)
                return;
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(Email))
                missing.Add(L.T("E-mail"));
            // The password is checked with IsNullOrEmpty and sent untrimmed, so a password of
            // spaces passes; e-mail and server must hold more than white space.
            if (string.IsNullOrEmpty(Password))
                missing.Add(L.T("Password"));
            if (string.IsNullOrWhiteSpace(Server))
                missing.Add(L.T("Server"));
            if (missing.Count > 0)
            {
                // With e-mail and server both blank, the list reads "E-mail, Server", in the order
                // of the checks.
                await Navigation.DisplayAlert(L.T("Missing fields"), L.T("The following fields are required:") + " " + string.Join(", ", missing), L.T("OK"));
                return;
            }
            if (!CrossConnectivity.Current.IsConnected)
            {
                await Navigation.DisplayAlert(L.T("No connection"), L.T("You must be online to log in."), L.T("OK"));
                return;
            }

            IsBusy = true;
            string error = null;
            try
            {
                // The endpoint must be set before LoginAsync, which calls it; it stays set even
                // when the sign-in fails.
                WS.EndPoint = Server.Trim();
                var user = await WS.S.LoginAsync(Email.Trim(), Password);
                // SetUser keeps the present cache when the same e-mail and customer sign in again.
                UserCache.SetUser(user.Email, user.CustomerID);
                // The settings are read first because ModuleCount decides below whether the
                // sign-in stands.
                await UserCache.Instance.UpdateSettingsAsync();
                if (UserCache.Instance.Settings.ModuleCount == 0)
                {
                    // Without a module the app would show an empty tab bar.
                    UserCache.LogOut();
                    // The service then holds no session for the rejected account.
                    WS.S.Session = null;
                    error = L.T("Your account gives no access to any module.");
                }
                else
                {
                    UserData.Email = user.Email;
                    UserData.CustomerID = user.CustomerID;
                    UserData.DisplayedName = user.Name;
                    UserData.EndPoint = WS.EndPoint;
                    UserData.Session = WS.S.Session;
                    UserData.IsDemoUser = false;
                    UserData.IsLoggedIn = true;
                    UserData.Save();
                    // Initialize runs without being awaited, so LoginComplete does not wait for
                    // the caches; only a fault is reported.
                    Task.Run(() => UserCache.Instance.Initialize()).ContinueWith(CalbedexUtil.ReportError, TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            catch (ServiceException e)
            {
                // A service error shows the server's own message.
                error = e.Message;
            }
            catch (Exception e)
            {
                // No answer from the server: it is down, or the address is wrong.
                error = L.T("The server could not be reached.") + " " + e.Message;
            }
            finally
            {
                // Cleared before the alert or LoginComplete, so a retry is accepted once the
                // outcome is shown.
                IsBusy = false;
            }

            if (error != null)
                await Navigation.DisplayAlert(L.T("Login failed"), error, L.T("OK"));
            else
                LoginComplete?.Invoke(this, EventArgs.Empty);
        }
    }
}
