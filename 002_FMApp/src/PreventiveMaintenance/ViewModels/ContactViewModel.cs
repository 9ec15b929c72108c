/*
 * Holds a list of contact persons for binding and raises a change notification when the list is
 * replaced; the constructor sets that list and a translated page title.
 */
using System.Collections.Generic;
using Common.Utilities;
using Common.ViewModels;
using FM.Service;

namespace FMApp.PreventiveMaintenance.ViewModels
{
    public class ContactViewModel : ViewModelBase
    {
        private List<MobileContactPerson> _contactPersons;
        public List<MobileContactPerson> ContactPersons
        {
            get => _contactPersons;
            set
            {
                // List does not override Equals, so this compares references: reassigning the same
                // instance is skipped, while a new list with identical items still notifies.
                if (Equals(_contactPersons, value))
                {
                    return;
                }
                _contactPersons = value;
                OnPropertyChanged();
            }
        }

        public ContactViewModel(List<MobileContactPerson> contactPersons)
        {
            ContactPersons = contactPersons;
            PageTitle = Language.Translate("Contact");
        }
    }
}
