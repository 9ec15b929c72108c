/*
 * Lets the user choose a contact from three given lists (team members, contact persons, reporters)
 * or type in a custom one. The three lists are handed to the constructor, and the searchable
 * collection starts with team members. Changing SelectedType loads the matching list into the
 * collection through SetCollectionFromList and turns on one Show flag while turning off the other
 * three. The custom entry fields read and write CustomMobileContactPerson. IncludeItem is the
 * search filter the base class applies to the loaded list.
 */
using Common.ViewModels;
using FM.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Utilities;
using FM.Common.Caching;

namespace FMApp.PreventiveMaintenance.ViewModels
{
    public class SelectContactViewModel : ViewModelSearchable<ExtendedMobileContactPerson>
    {
        /// <summary>
        /// The three source lists are kept as given. Switching SelectedType reloads the displayed
        /// collection from one of them.
        /// </summary>
        private List<ExtendedMobileContactPerson> _TeamMembers;
        private List<ExtendedMobileContactPerson> _ContactPersons;
        private List<ExtendedMobileContactPerson> _Reporters;
        private FM.Common.Caching.Building _Building;
        private bool _ShowContactPersons;
        private bool _ShowCustom;
        private bool _ShowReporter;
        /// <summary>
        /// Starts as TeamMember to match _ShowTeamMembers being true and the constructor loading
        /// TeamMembers, so the first state is consistent without running the SelectedType setter.
        /// </summary>
        private ContactTypeEnum _ContactType = ContactTypeEnum.TeamMember;
        private bool _ShowTeamMembers = true;

        public List<ExtendedMobileContactPerson> TeamMembers
        {
            get { return this._TeamMembers; }
            set
            {
                if (Equals(this._TeamMembers, value))
                {
                    return;
                }

                this._TeamMembers = value;
                this.OnPropertyChanged("TeamMembers");
            }
        }

        public List<ExtendedMobileContactPerson> ContactPersons
        {
            get { return this._ContactPersons; }
            set
            {
                if (Equals(this._ContactPersons, value))
                {
                    return;
                }

                this._ContactPersons = value;
                this.OnPropertyChanged("ContactPersons");
            }
        }

        public List<ExtendedMobileContactPerson> Reporters
        {
            get { return this._Reporters; }
            set
            {
                if (Equals(this._Reporters, value))
                {
                    return;
                }

                this._Reporters = value;
                this.OnPropertyChanged("Reporters");
            }
        }

        public FM.Common.Caching.Building Building
        {
            get { return this._Building; }
            set
            {
                if (Equals(this._Building, value))
                {
                    return;
                }

                this._Building = value;
                this.OnPropertyChanged("Building");
            }
        }

        public ContactTypeEnum SelectedType
        {
            get { return _ContactType; }
            set
            {
                // Because of this guard, selecting the current type again does not reload the
                // collection or reset the flags.
                if (_ContactType == value)
                {
                    return;
                }
                _ContactType = value;
                OnPropertyChanged("SelectedType");
                // Each branch turns on exactly one Show flag and turns off the other three, so the
                // view shows one section at a time.
                if (value == ContactTypeEnum.TeamMember)
                {
                    this.SetCollectionFromList(this.TeamMembers);
                    this.ShowContactPersons = false;
                    this.ShowTeamMembers = true;
                    this.ShowReporter = false;
                    this.ShowCustom = false;
                }
                else if (value == ContactTypeEnum.ContactPerson)
                {
                    this.SetCollectionFromList(this.ContactPersons);
                    this.ShowTeamMembers = false;
                    this.ShowContactPersons = true;
                    this.ShowReporter = false;
                    this.ShowCustom = false;
                }
                else if( value == ContactTypeEnum.Reporter )
                {
                    this.SetCollectionFromList( this.Reporters );
                    this.ShowTeamMembers = false;
                    this.ShowContactPersons = false;
                    this.ShowReporter = true;
                    this.ShowCustom = false;
                }
                else if( value == ContactTypeEnum.Custom )
                {
                    // The Custom branch does not call SetCollectionFromList, so the collection
                    // keeps the previous type's items. For example, going from Reporter to Custom
                    // leaves the reporters loaded while ShowCustom is true.
                    this.ShowTeamMembers = false;
                    this.ShowContactPersons = false;
                    this.ShowReporter = false;
                    this.ShowCustom = true;
                }
            }
        }

        public bool ShowContactPersons
        {
            get { return this._ShowContactPersons; }
            set
            {
                if (this._ShowContactPersons == value)
                {
                    return;
                }

                this._ShowContactPersons = value;
                this.OnPropertyChanged("ShowContactPersons");
            }
        }

        public bool ShowCustom
        {
            get { return this._ShowCustom; }
            set
            {
                if (this._ShowCustom == value)
                {
                    return;
                }

                this._ShowCustom = value;
                this.OnPropertyChanged("ShowCustom");
            }
        }

        public bool ShowReporter
        {
            get { return this._ShowReporter; }
            set
            {
                if (this._ShowReporter == value)
                {
                    return;
                }

                this._ShowReporter = value;
                this.OnPropertyChanged("ShowReporter");
            }
        }

        public bool ShowTeamMembers
        {
            get { return this._ShowTeamMembers; }
            set
            {
                if (this._ShowTeamMembers == value)
                {
                    return;
                }

                this._ShowTeamMembers = value;
                this.OnPropertyChanged("ShowTeamMembers");
            }
        }

        public string CustomName
        {
            get
            {
                // Every custom field reads through CustomMobileContactPerson with a null check. If
                // that field is set to null, the getters return null and the setters do nothing.
                return this.CustomMobileContactPerson?.Name;
            }

            set
            {
                // The new value is compared ordinally with the current one, so an unchanged value
                // raises no notification and does not touch the contact.
                if (string.Equals(this.CustomName, value, StringComparison.Ordinal))
                {
                    return;
                }
                if (this.CustomMobileContactPerson != null)
                {
                    this.CustomMobileContactPerson.Name = value;
                    this.OnPropertyChanged("CustomName");
                }
            }
        }

        public string CustomEmail
        {
            get
            {
                return this.CustomMobileContactPerson?.Email;
            }

            set
            {
                if (string.Equals(this.CustomEmail, value, StringComparison.Ordinal))
                {
                    return;
                }
                if (this.CustomMobileContactPerson != null)
                {
                    this.CustomMobileContactPerson.Email = value;
                    this.OnPropertyChanged("CustomEmail");
                }
            }
        }

        public string CustomPhoneNumber
        {
            get
            {
                return this.CustomMobileContactPerson?.PhoneNumber;
            }

            set
            {
                if (string.Equals(this.CustomPhoneNumber, value, StringComparison.Ordinal))
                {
                    return;
                }
                if (this.CustomMobileContactPerson != null)
                {
                    this.CustomMobileContactPerson.PhoneNumber = value;
                    this.OnPropertyChanged("CustomPhoneNumber");
                }
            }
        }

        public string CustomDescription
        {
            get
            {
                return this.CustomMobileContactPerson?.Description;
            }

            set
            {
                if (string.Equals(this.CustomDescription, value, StringComparison.Ordinal))
                {
                    return;
                }
                if (this.CustomMobileContactPerson != null)
                {
                    this.CustomMobileContactPerson.Description = value;
                    this.OnPropertyChanged("CustomDescription");
                }
            }
        }

        /// <summary>
        /// Created up front with ContactType Custom, so the custom fields can be edited before any
        /// contact is picked.
        /// </summary>
        public MobileContactPerson CustomMobileContactPerson = new MobileContactPerson { ContactType = ContactTypeEnum.Custom };


        public SelectContactViewModel(List<ExtendedMobileContactPerson> teamMembers, List<ExtendedMobileContactPerson> contactPersons, List<ExtendedMobileContactPerson> reporters)
        {
            this.PageTitle = Language.Translate("Contact");
            this.TeamMembers = teamMembers;
            this.ContactPersons = contactPersons;
            this.Reporters = reporters;
            // Loads team members to match the default SelectedType, because the setter's guard
            // would ignore an assignment of TeamMember here.
            this.SetCollectionFromList(this.TeamMembers);
        }

        protected override bool IncludeItem(string searchString, ExtendedMobileContactPerson item)
        {
            // A null search string keeps every item, and so does a null item.
            if (item == null || searchString == null)
            {
                return true;
            }

            // An item matches if its company, name, description or phone number contains the
            // search text. The fields and the search text are lowercased before the comparison; a
            // company, description or phone number that is not set matches nothing.
            searchString = searchString.ToLower();
            // With the search "PLUMB", the search text becomes "plumb" and matches a Company of
            // "City Plumbing" once that is lowercased too.
            if (item.Company?.ToLower().Contains(searchString) == true)
            {
                return true;
            }

            // Name is read without a null check, so every item must have a Name for the search to
            // run.
            if (item.Name.ToLower().Contains(searchString))
            {
                return true;
            }

            if (item.Description?.ToLower().Contains(searchString) == true)
            {
                return true;
            }

            if (item.PhoneNumber?.ToLower().Contains(searchString) == true)
            {
                return true;
            }

            // Reached only when none of the four fields contains the search text, so the item is
            // filtered out.
            return false;
        }
    }
}
