using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Common.Droid.Utils;
using FM.Common.Caching;
using FM.Service;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace FM.Tests
{
    /// <summary>What the page tests share: Anna signed in against FMServer in-process, and a text screen showing a navigation page.</summary>
    public abstract class SignedInPageTests : IDisposable
    {
        protected const string Email = "anna@example.com";
        protected readonly FMServer.Server server = FMServer.Server.Start(0);
        protected readonly string customerID = "test-" + Guid.NewGuid().ToString("N");
        protected readonly NavigationPage navigation;
        protected readonly TextScreen screen;

        protected SignedInPageTests(string firstPageTitle)
        {
            navigation = new NavigationPage(new ContentPage { Title = firstPageTitle });
            Forms.Init(null, null);
            CommonUtils.CommonInit(null, null);
            // App loads its texts at the start.
            FMApp.Common.Helpers.LanguageUtilities.LoadLanguage();
            // App sets the rater that report pages count openings with.
            global::Common.Utilities.CalbedexUtil.AppRater = new FMApp.Common.Models.FMAppRater();
            WS.EndPoint = server.Url;
            SignIn(Email, "anna123");
            screen = new TextScreen(new Application { MainPage = navigation });
        }

        /// <summary>Signs the user in with their caches (another user, e.g. the external executor, replaces Anna).</summary>
        protected void SignIn(string email, string password)
        {
            WS.S.LoginAsync(email, password).Wait();
            UserCache.SetUser(email, customerID);
            UserCache.Instance.UpdateSettingsAsync().Wait();
            UserCache.Instance.Initialize().Wait();
        }

        public virtual void Dispose()
        {
            CrossConnectivity.SetConnected(true);
            global::Common.Models.UserData.CustomerID = null;
            var folder = UserCache.Instance?.Folder;
            UserCache.LogOut();
            server.Stop();
            // A cache write still under way can add a file while the folder is deleted: try again.
            for (var i = 0; folder != null && Directory.Exists(folder); i++)
                try { Directory.Delete(folder, true); }
                catch (IOException) when (i < 20) { Thread.Sleep(100); }
        }

        /// <summary>The ticket with the description, once it has reached the server.</summary>
        protected TicketMobile WaitForTicket(string description)
        {
            for (var i = 0; i < 100; i++)
            {
                var ticket = server.State.Tickets.ToList().FirstOrDefault(t => t.Description == description);
                if (ticket != null)
                    return ticket;
                Thread.Sleep(100);
            }
            throw new TimeoutException("The ticket did not reach the server: " + description);
        }

        /// <summary>The number the screen gives the first view whose line holds the text.</summary>
        protected static string N(string shown, string text) => Regex.Match(shown, @"(\d+)\. [^\n]*" + Regex.Escape(text)).Groups[1].Value;
    }
}
