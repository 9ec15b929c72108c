// Stands in for the FM web service: sign-in, the user's settings, the organisation and the small per-user calls.
using System;
using System.Linq;
using FM.Service;

namespace FMServer
{
    public partial class Server
    {
        void RegisterUserHandlers()
        {
            Register("Login", args =>
            {
                var email = (string)args[0];
                var user = State.Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                    throw new FaultException("UnknownUser", "Unknown user: " + email);
                if (user.Password != (string)args[1])
                    throw new FaultException("UnknownUser", "Unknown user: Wrong password");
                return new LoginResponse { Session = SessionOf(user), UserMasterID = user.MasterID, Name = user.Name, Email = user.Email, CustomerID = user.CustomerID };
            });
            Register("GetUserSettings", args => SettingsOf(CurrentUser));
            Register("LogClientError", args =>
            {
                State.ClientErrors.Add(CurrentUser.Email + ": " + (string)args[0]);
                return true;
            });
            Register("BackupFile", args =>
            {
                State.BackupFiles[CurrentUser.Email + "/" + (string)args[0]] = args[1].ToObject<byte[]>();
                return true;
            });
            Register("GetOrganisation", args =>
            {
                var organisation = State.Organisation;
                organisation.OwnCompanyEmployees = CurrentUser.CompanyMasterID > 0
                    ? State.CompanyUsers.Where(u => u.CompanyMasterID == CurrentUser.CompanyMasterID).ToList()
                    : new System.Collections.Generic.List<CompanyUserMobile>();
                return organisation;
            });
            Register("GetTimeAccountMobiles", args => State.TimeAccounts);
            Register("GetTopics", args => State.Topics);
        }

        /// <summary>The user's settings: a module gives its Has...Access flag, a right the flag of its name.</summary>
        public static UserSettingsMobile SettingsOf(User user)
        {
            var settings = new UserSettingsMobile
            {
                ModuleCount = user.Modules.Count,
                HasPreventiveMaintenanceAccess = user.Modules.Contains("PreventiveMaintenance"),
                HasHelpdeskAccess = user.Modules.Contains("Helpdesk"),
                HasBuildingPartsAccess = user.Modules.Contains("BuildingParts"),
                HasDrawingAccess = user.Modules.Contains("Drawing"),
                IsExternal = user.CompanyMasterID > 0
            };
            foreach (var right in user.Rights)
                typeof(UserSettingsMobile).GetProperty(right).SetValue(settings, true);
            return settings;
        }
    }
}
