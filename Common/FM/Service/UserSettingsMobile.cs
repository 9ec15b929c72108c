/*
 * Declares what sign-in returns, the signed-in user's settings and the organisation data. They are
 * plain property bags. Every flag defaults to false and every string to null until set.
 */
using System.Collections.Generic;

namespace FM.Service
{
    /// <summary>What sign-in answers: the session token every later call sends, and who signed in.</summary>
    public class LoginResponse
    {
        public string Session { get; set; }
        /// <summary>
        /// This is the id of the signed-in user.
        /// </summary>
        public int UserMasterID { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string CustomerID { get; set; }
    }

    /// <summary>The signed-in user's modules and rights, as the server derives them from the user's account.</summary>
    public class UserSettingsMobile
    {
        public int ModuleCount { get; set; }
        /// <summary>
        /// Each access flag defaults to false, so an unset flag grants no access.
        /// </summary>
        public bool HasPreventiveMaintenanceAccess { get; set; }
        public bool HasHelpdeskAccess { get; set; }
        public bool HasBuildingPartsAccess { get; set; }
        public bool HasDrawingAccess { get; set; }
        public bool IsExternal { get; set; }
        public bool AllowEditPreventiveMaintenance { get; set; }
        public bool AllowEditHelpDesk { get; set; }
        public bool AllowEditBuildingParts { get; set; }
        public bool AllowAddReading { get; set; }
        /// <summary>
        /// Unlike the other flags, these two deny access when true, so their default of false
        /// restricts nothing.
        /// </summary>
        public bool NoCreationAccess { get; set; }
        public bool NoObjectAccess { get; set; }
        public bool ARModeEnabled { get; set; }
        public bool ShowQrButton { get; set; }
        public bool IsPreventiveMaintenanceQrEnabled { get; set; }
        public bool IsQRCheckInEnabled { get; set; }
        public bool IncludeInvoices { get; set; }
        public bool TimeRegistrationRequired { get; set; }
        public bool UseProjectForAllWorkorders { get; set; }
        public bool UseProjectForBudgetAndInvoice { get; set; }
        /// <summary>
        /// These stay null unless set.
        /// </summary>
        public string TaskCompletion_CustomButton { get; set; }
        public string TaskCompletion_CustomLabel { get; set; }
    }

    /// <summary>The organisation work can be assigned within.</summary>
    public class OrganisationMobile
    {
        /// <summary>
        /// Every list starts empty. OrganisationCache uses a new instance when nothing is cached,
        /// so its getters return empty lists.
        /// </summary>
        public List<Section> Sections { get; set; } = new List<Section>();
        public List<SectionUser> SectionUsers { get; set; } = new List<SectionUser>();
        public List<RPC_Company> ExternalExecutors { get; set; } = new List<RPC_Company>();
        /// <summary>For an external user: the people of their own company.</summary>
        public List<CompanyUserMobile> OwnCompanyEmployees { get; set; } = new List<CompanyUserMobile>();
        public List<RPC_Account> Accounts { get; set; } = new List<RPC_Account>();
        public List<RPC_Project> Projects { get; set; } = new List<RPC_Project>();
        public List<RPC_ServiceAgreement> ServiceContracts { get; set; } = new List<RPC_ServiceAgreement>();
        public List<ExtendedMobileContactPerson> ContactPersons { get; set; } = new List<ExtendedMobileContactPerson>();
    }
}
