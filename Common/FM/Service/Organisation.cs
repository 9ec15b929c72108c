/*
 * Declares the organisation data shapes: sections and their users, external companies and their
 * employees, accounts, projects, service agreements and contact persons. They are plain property
 * bags. OrganisationMobile holds them in lists, and OrganisationCache and ContactPersonCache read
 * them from there.
 */
using System.Collections.Generic;

namespace FM.Service
{
    public class Section
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
    }

    public class SectionUser
    {
        public int MasterID { get; set; }
        public int SectionID { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
    }

    /// <summary>An employee of an external company.</summary>
    public class CompanyUserMobile
    {
        public int MasterID { get; set; }
        public int CompanyMasterID { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }

    /// <summary>A company (external executor) that work can be ordered from.</summary>
    public class RPC_Company
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        /// <summary>Whether the company's users can sign in and receive orders.</summary>
        public bool HasAnyAccess { get; set; }
    }

    public class RPC_Account
    {
        public int MasterID { get; set; }
        public string AccountNumber { get; set; }
        public string Name { get; set; }
    }

    public class RPC_Project
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The list starts empty, so a new project never has a null list.
        /// </summary>
        public List<int> BuildingMasterIDs { get; set; } = new List<int>();
    }

    public class RPC_ServiceAgreement
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        public int CompanyMasterID { get; set; }
    }

    public class MobileContactPerson
    {
        public int MasterID { get; set; }
        public ContactTypeEnum ContactType { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Description { get; set; }
        public int SectionMasterID { get; set; }
    }

    /// <summary>A contact person with the company they belong to.</summary>
    public class ExtendedMobileContactPerson : MobileContactPerson
    {
        /// <summary>
        /// The copy constructor below leaves this null; the plain constructor does not set it.
        /// </summary>
        public string Company { get; set; }

        /// <summary>
        /// An explicit parameterless constructor is needed, because declaring the copy constructor
        /// removes the implicit one.
        /// </summary>
        public ExtendedMobileContactPerson()
        {
        }

        /// <summary>
        /// Every base field is copied one by one, so a field later added to MobileContactPerson
        /// must be added here as well. A null person throws NullReferenceException.
        /// </summary>
        public ExtendedMobileContactPerson(MobileContactPerson person)
        {
            MasterID = person.MasterID;
            ContactType = person.ContactType;
            Name = person.Name;
            Email = person.Email;
            PhoneNumber = person.PhoneNumber;
            Description = person.Description;
            SectionMasterID = person.SectionMasterID;
        }
    }
}
