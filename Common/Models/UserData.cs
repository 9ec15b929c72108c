using Common.DependencyServices;

namespace Common.Models
{
    /// <summary>
    /// The signed-in user, kept in the app settings so a restart stays signed in.
    /// Login sets the properties and calls Save; LogOut clears them.
    /// </summary>
    public static class UserData
    {
        const string Prefix = "user_data_";

        public static bool IsLoggedIn { get; set; }
        public static bool IsDemoUser { get; set; }
        public static string Email { get; set; }
        public static string CustomerID { get; set; }
        public static string DisplayedName { get; set; }
        /// <summary>The FM server's base URL the user signed in to.</summary>
        public static string EndPoint { get; set; }
        /// <summary>The session token the server gave at sign-in; a restart signs in with it again.</summary>
        public static string Session { get; set; }

        public static void LoadSettings()
        {
            var s = DependencyServiceFactory.AppSettings;
            IsLoggedIn = s.GetBool(Prefix + nameof(IsLoggedIn), false);
            IsDemoUser = s.GetBool(Prefix + nameof(IsDemoUser), false);
            Email = s.GetString(Prefix + nameof(Email), null);
            CustomerID = s.GetString(Prefix + nameof(CustomerID), null);
            DisplayedName = s.GetString(Prefix + nameof(DisplayedName), null);
            EndPoint = s.GetString(Prefix + nameof(EndPoint), null);
            Session = s.GetString(Prefix + nameof(Session), null);
            if (IsLoggedIn)
                FM.Service.WS.S.Session = Session;
        }

        public static void Save()
        {
            var s = DependencyServiceFactory.AppSettings;
            s.SetBool(Prefix + nameof(IsLoggedIn), IsLoggedIn);
            s.SetBool(Prefix + nameof(IsDemoUser), IsDemoUser);
            s.SetString(Prefix + nameof(Email), Email);
            s.SetString(Prefix + nameof(CustomerID), CustomerID);
            s.SetString(Prefix + nameof(DisplayedName), DisplayedName);
            s.SetString(Prefix + nameof(EndPoint), EndPoint);
            s.SetString(Prefix + nameof(Session), Session);
        }

        /// <summary>Forgets the user, here and in the stored settings.</summary>
        public static void LogOut()
        {
            IsLoggedIn = false;
            IsDemoUser = false;
            Email = null;
            CustomerID = null;
            DisplayedName = null;
            EndPoint = null;
            Session = null;
            FM.Service.WS.S.Session = null;
            Save();
        }
    }
}
