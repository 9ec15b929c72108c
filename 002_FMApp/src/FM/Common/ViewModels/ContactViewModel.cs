/*
 * Holds the contact person list for a contact page and titles the page with the translated word
 * "Contact".
 */
using Common.Utilities;
using Common.ViewModels;
using FM.Service;
using System.Collections.Generic;
using Xamarin.Forms;

namespace FM.Common.ViewModels
{
    public class ContactViewModel : ViewModelBase
    {

        private List<MobileContactPerson> contactPersons;
        public List<MobileContactPerson> ContactPersons
        {
            get { return contactPersons; }
            set
            {
                // A different list instance with equal contents still counts as a change, because
                // List<T> compares by reference.
                if (object.Equals(contactPersons, value))
                    return;
                contactPersons = value;
                OnPropertyChanged("ContactPersons");
            }
        }

        public ContactViewModel(List<MobileContactPerson> contactPersons)
        {
            ContactPersons = contactPersons;
            PageTitle = Language.Translate("Contact", null);
        }
    }
}
