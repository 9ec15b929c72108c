/*
 * Sets up the app's shared services in the constructor and then picks the first page. If there is
 * no saved login, or the cached user settings show zero modules, the login page is shown.
 * Otherwise the tabbed modules page is shown while the user cache loads in the background. Login
 * finishing, through either WS.LoginCompletedHandler or the LoginViewModel event, ends in
 * ShowMainPage. LogOut is reached from the version check, from a rejected password and from the
 * iOS clear-cache setting, and it always returns to the login page. Regaining connectivity flushes
 * every queued offline action outbox, and the lifecycle hooks start and stop the version check.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;

using Common.Caching.Synchronization;
using Common.Controls;
using Common.DependencyServices;
using Common.Models;
using Common.Utilities;
using FM.Common.Caching;
using FM.Common.ViewModels;
using FM.Common.Views;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.Common.Views;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Xamarin.Forms;

namespace FMApp
{
    public class App : Application
    {
        /// <summary>
        /// If triggered offine cache will be cleared, but settings will be kept.
        /// This is only required to allow a way for the user to clear the offline
        /// cache on iOS. I.e. for when the user would like to free up space on the
        /// device.
        /// </summary>
        private const string CLEAR_CACHE_KEY = "clear_cache_settings_bundle";

        public static string Title = "CalbedexFM";

        /// <summary>
        /// Set to the local time when the App is constructed.
        /// </summary>
        public static DateTime TimeStamp;

        /// <summary>
        /// Settings are loaded before IsLoggedIn, the endpoint and the language are read, and the
        /// callbacks are wired before any page exists that could trigger them.
        /// </summary>
        public App()
        {
            Analytics.Initialize("UA-00000000-0", "air.com.calbedex.daluxfm", "CalbedexFM", VersionCheck.VersionNumber, "");
            TimeStamp = DateTime.Now;
            CalbedexUtil.AppRater = new Common.Models.FMAppRater();
            CalbedexUtil.AppRater.AppLaunched();
            // Errors reported through the shared utility end up in ReportErrorFunction below,
            // which sends them to the server.
            CalbedexUtil.ReportErrorFunction = ReportErrorFunction;
            UserData.LoadSettings();
            VersionCheck.Instance.VersionURL = "http://accounts.vendor.example/fmopgaverversions.xml";
            VersionCheck.Instance.LogOut = LogOut;
            VersionCheck.Instance.AppStoreURL = GetAppStoreURL();
            Common.Helpers.LanguageUtilities.LoadLanguage();
            PhotoFileConfiguration.QuadraticPhotoSideLength = 2048;
            // A login completed by the service layer goes straight to the modules page.
            WS.LoginCompletedHandler = ShowMainPage;
            
            if (UserData.IsLoggedIn)
            {
                // The saved endpoint is restored before any request is made, including the
                // permission check below.
                WS.EndPoint = UserData.EndPoint;
                UserCache.SetUser(UserData.Email, UserData.CustomerID);
                
                // A saved user with zero modules has nothing to show, so the stored login is
                // dropped and the user must log in again.
                if (UserCache.Instance.Settings.ModuleCount == 0)
                {
                    UserData.LogOut();
                    MainPage = new ExtendedNavigationPage(new LoginPage(GetLoginViewModel()));
                }
                else
                {
                    // The permission check runs only when online, and its failures go to
                    // UserRightsFailed.
                    if (CrossConnectivity.Current.IsConnected)
                        UserCache.Instance.CheckUserPermissions(UserRightsFailed);
                    MainPage = GetMainPage();
                    // Cache initialization runs on a pool thread after the page is set, so startup
                    // is not blocked; the continuation runs only if the task faults and reports
                    // the error.
                    Task.Run(() => UserCache.Instance.Initialize()).ContinueWith(CalbedexUtil.ReportError, TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            else
            {
                MainPage = new ExtendedNavigationPage(new LoginPage(GetLoginViewModel()));
            }

            CrossConnectivity.Current.ConnectivityChanged += ConnectivityChanged;
            
        }

        /// <summary>
        /// Only this exact message triggers a logout; every other permission failure is ignored.
        /// </summary>
        void UserRightsFailed(Exception e, XElement xElement)
        {
            // If the the user changed password somewhere else this will log the user out, so the user is forced to log in with the new password.
            if (e.Message == "Unknown user: Wrong password")
            {
                LogOut();
            }
        }

        /// <summary>
        /// The crash is counted for the rater first; the report then lists email, customer ID,
        /// version, breadcrumbs and the error, joined by newlines. Any exception while building or
        /// sending it is swallowed so reporting never throws back to the caller.
        /// </summary>
        void ReportErrorFunction(string error)
        {
            CalbedexUtil.AppRater.AppCrashed();

            try
            {
                var message = new List<string>();
                message.Add("E-mail: " + UserData.Email);
                message.Add("CustomerID: " + UserData.CustomerID);
                message.Add("Version: " + VersionCheck.AppVersion);
                message.Add("Breadcrumb: " + BreadcrumbUtilities.BreadcrumbsString);
                message.Add(error);
                WS.S.BeginLogClientError(string.Join("\n", message), (e, xml) => { }, (r) => { });
            }
            catch (Exception)
            { }
        }

        void ConnectivityChanged(object sender, ConnectivityChangedEventArgs connectivityChangedEventArgs)
        {
            if (CrossConnectivity.Current.IsConnected)
            {
                // Each outbox is flushed when the connection returns; image registrations are the
                // only ones fired with true.
                Outbox<WorkOrderAction>.Instance.Fire(false);
                Outbox<HelpDeskAction>.Instance.Fire(false);
                Outbox<TicketAction>.Instance.Fire(false);
                Outbox<FM.Assets.Caching.AssetAction>.Instance.Fire(false);
                Outbox<FM.Measurements.Caching.MeasurementAction>.Instance.Fire(false);
                Outbox<FM.Assets.Caching.ImageRegistrationAction>.Instance.Fire(true);
            }
        }

        /// <summary>
        /// The tabbed page is disposed only if it is the current page. The page swap is posted to
        /// the main thread, so LogOut can be called from background callbacks.
        /// </summary>
        public void LogOut()
        {
            (MainPage as ModulesTabbedPage)?.Dispose();
            UserCache.LogOut();
            UserData.LogOut();
            Device.BeginInvokeOnMainThread(() =>
            {
                MainPage = new ExtendedNavigationPage(new LoginPage(GetLoginViewModel()));
            });

        }

        LoginViewModel GetLoginViewModel()
        {
            var loginViewModel = new FM.Common.ViewModels.LoginViewModel();
            EventHandler completeHandler = null;
            // The handler unsubscribes itself before navigating, so one view model leads to
            // ShowMainPage at most once; it is declared null first so the lambda can refer to
            // itself.
            completeHandler = (s, e) => {
                loginViewModel.LoginComplete -= completeHandler;
                ShowMainPage();
            };

            loginViewModel.LoginComplete += completeHandler;

            return loginViewModel;
        }

        /// <summary>
        /// Static so it can be assigned to WS.LoginCompletedHandler; it builds a new page on the
        /// main thread.
        /// </summary>
        public static void ShowMainPage()
        {
            Device.BeginInvokeOnMainThread(() => Current.MainPage = GetMainPage());
        }

        static Page GetMainPage()
        {
            return new ModulesTabbedPage();
        }

        string GetAppStoreURL()
        {
            // Platforms not matched below keep this fallback link.
            var url = "http://vendor.example";
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    url = "https://play.google.com/store/apps/details?id=air.com.calbedex.daluxfm";
                    break;
                case Device.iOS:
                    url = "itms-apps://itunes.apple.com/dk/app/fm-opgaver/id996974156?mt=8&uo=4";
                    break;
                case Device.UWP:
                    url = "https://www.microsoft.com/en-us/store/apps/fm-opgaver/9nblggh5f75x";
                    break;
            }

            return url;
        }

        /// <summary>
        /// The rating popup is checked only on start, not on resume.
        /// </summary>
        protected override void OnStart()
        {
            VersionCheck.Instance.Start();
            ClearOfflineCacheIfRequestedByUseriOS();
            CalbedexUtil.AppRater.ShouldShowRatingPopup();
        }

        protected override void OnSleep()
        {
            // The check is stopped while in the background and restarted in OnResume.
            VersionCheck.Instance.Stop();
        }

        protected override void OnResume()
        {
            VersionCheck.Instance.Start();
            ClearOfflineCacheIfRequestedByUseriOS();
        }


        /// <summary>
        /// If the user uses Settings.bundle to request the cache to be cleared, clear cache, and settings flag
        /// </summary>
        public static void ClearOfflineCacheIfRequestedByUseriOS()
        {
            if (Device.RuntimePlatform != Device.iOS)
                return;

            // It goes on only on iOS and only when the settings flag is true.
            if (!DependencyServiceFactory.AppSettings.GetBool(CLEAR_CACHE_KEY, false))
                return;

            try
            {
                (Current as App).LogOut();
                UserCache.Instance.ClearCaches();
            } catch (Exception) { }

            // The flag is reset even if clearing threw, so one request is handled only once.
            DependencyServiceFactory.AppSettings.SetBool(CLEAR_CACHE_KEY, false);
        }
    }
}
