/*
 * Backs a searchable contact screen for a building, holding two complete lists: contact persons
 * and suppliers. SelectedType chooses which list feeds the searchable collection through
 * SetCollectionFromList and flips the two visibility flags to match. The constructor wires four
 * commands that simply forward the tapped contact as an event for the page to handle. IncludeItem
 * is the per-item text filter the searchable base applies to the current collection.
 */
using Common.Caching.Synchronization;
using Common.ViewModels;
using FM.Common.Caching;
using FM.Service;
using FMApp.Common.Helpers;
using static FMApp.Common.Views.BuildingContactPage;
using FMApp.Models;
using System;
using System.Collections.Generic;
using Common.Utilities;
using System.Linq;

namespace FMApp.Common.ViewModels
{
    public class BuildingContactViewModel : ViewModelSearchable<ExtendedMobileContactPerson>
    {
        /// <summary>
        /// Replacing ContactPersons or Suppliers does not refresh the displayed collection. Only
        /// the constructor and a change of SelectedType copy a list into it.
        /// </summary>
        private List<ExtendedMobileContactPerson> _contactPersons;
        public List<ExtendedMobileContactPerson> ContactPersons
        {
            get => _contactPersons;
            set
            {
                if (Equals(_contactPersons, value))
                {
                    return;
                }
                _contactPersons = value;
                OnPropertyChanged(nameof(ContactPersons));
            }
        }
        private List<ExtendedMobileContactPerson> _suppliers;
        public List<ExtendedMobileContactPerson> Suppliers
        {
            get => _suppliers;
            set
            {
                if (Equals(_suppliers, value))
                {
                    return;
                }
                _suppliers = value;
                OnPropertyChanged(nameof(Suppliers));
            }
        }
        private Building _building;
        public Building Building
        {
            get => _building;
            set
            {
                if (Equals(_building, value))
                {
                    return;
                }
                _building = value;
                OnPropertyChanged(nameof(Building));
            }
        }

        private System.Windows.Input.ICommand _AddWorkOrderCommand;
        public System.Windows.Input.ICommand AddWorkOrderCommand
        {
            get => _AddWorkOrderCommand;
            set
            {
                if (Equals(_AddWorkOrderCommand, value))
                {
                    return;
                }
                _AddWorkOrderCommand = value;
                OnPropertyChanged(nameof(AddWorkOrderCommand));
            }
        }
        /// <summary>
        /// The commands are typed to ExtendedMobileContactPerson, and the tapped item is passed to
        /// these events as its MobileContactPerson base type.
        /// </summary>
        public event EventHandler<MobileContactPerson> AddWorkOrderClicked;
        private System.Windows.Input.ICommand _supplierCallCommand;
        public System.Windows.Input.ICommand SupplierCallCommand
        {
            get => _supplierCallCommand;
            set
            {
                if (Equals(_supplierCallCommand, value))
                {
                    return;
                }
                _supplierCallCommand = value;
                OnPropertyChanged(nameof(SupplierCallCommand));
            }
        }
        public event EventHandler<MobileContactPerson> SupplierCallClicked;
        private System.Windows.Input.ICommand _contactMessageCommand;
        public System.Windows.Input.ICommand ContactMessageCommand
        {
            get => _contactMessageCommand;
            set
            {
                if (Equals(_contactMessageCommand, value))
                {
                    return;
                }
                _contactMessageCommand = value;
                OnPropertyChanged(nameof(ContactMessageCommand));
            }
        }
        public event EventHandler<MobileContactPerson> ContactMessageClicked;
        private System.Windows.Input.ICommand _contactCallCommand;
        public System.Windows.Input.ICommand ContactCallCommand
        {
            get => _contactCallCommand;
            set
            {
                if (Equals(_contactCallCommand, value))
                {
                    return;
                }
                _contactCallCommand = value;
                OnPropertyChanged(nameof(ContactCallCommand));
            }
        }
        public event EventHandler<MobileContactPerson> ContactCallClicked;
        /// <summary>
        /// Setting the value it already holds returns early, so choosing the current tab again does
        /// not reload its list. Enum values other than ContactPerson and Supplier only change the
        /// property.
        /// </summary>
        private ContactPersonType selectedType;
        public ContactPersonType SelectedType
        {
            get => selectedType;
            set
            {
                if (selectedType == value)
                {
                    return;
                }
                selectedType = value;
                OnPropertyChanged(nameof(SelectedType));
                if (value == ContactPersonType.ContactPerson)
                {
                    // The collection is rebuilt from the full list, so whatever the base does with
                    // the search text is applied to the new list.
                    SetCollectionFromList(ContactPersons);
                    ShowContactPersons = true;
                    ShowSuppliers = false;
                }
                else if (value == ContactPersonType.Supplier)
                {
                    SetCollectionFromList(Suppliers);
                    ShowContactPersons = false;
                    ShowSuppliers = true;
                }
            }
        }
        /// <summary>
        /// Starts true because the constructor always fills the collection from ContactPersons.
        /// </summary>
        private bool showContactPersons = true;
        public bool ShowContactPersons
        {
            get => showContactPersons;
            set
            {
                if (showContactPersons == value)
                {
                    return;
                }
                showContactPersons = value;
                OnPropertyChanged(nameof(ShowContactPersons));
            }
        }

        private bool showSuppliers = false;
        public bool ShowSuppliers
        {
            get => showSuppliers;
            set
            {
                if (showSuppliers == value)
                {
                    return;
                }
                showSuppliers = value;
                OnPropertyChanged(nameof(ShowSuppliers));
            }
        }
        /// <summary>
        /// The commands are created before the lists are stored. The initial collection always
        /// comes from ContactPersons.
        /// </summary>
        public BuildingContactViewModel(List<ExtendedMobileContactPerson> contactPersons, List<ExtendedMobileContactPerson> suppliers)
        {
            PageTitle = Language.Translate("Contact");

            // The command parameter is the tapped item, passed unchanged to the event.
            AddWorkOrderCommand = new Xamarin.Forms.Command<ExtendedMobileContactPerson>((model) =>
            {
                AddWorkOrderClicked?.Invoke(this, model);
            });
            SupplierCallCommand = new Xamarin.Forms.Command<ExtendedMobileContactPerson>((model) =>
            {
                SupplierCallClicked?.Invoke(this, model);
            });
            ContactMessageCommand = new Xamarin.Forms.Command<ExtendedMobileContactPerson>((model) =>
            {
                ContactMessageClicked?.Invoke(this, model);
            });
            ContactCallCommand = new Xamarin.Forms.Command<ExtendedMobileContactPerson>((model) =>
            {
                ContactCallClicked?.Invoke(this, model);
            });

            ContactPersons = contactPersons;
            Suppliers = suppliers;
            SetCollectionFromList(ContactPersons);

        }
        /// <summary>
        /// The chained constructor runs first, so the commands and collection exist before Building
        /// is set. Only this overload sets Building.
        /// </summary>
        public BuildingContactViewModel(Building building, List<ExtendedMobileContactPerson> contactPersons, List<ExtendedMobileContactPerson> suppliers) : this (contactPersons, suppliers)
        {
            Building = building;
        }


        /// <summary>
        /// An item or search string that is null matches. The search string is compared as given
        /// against the lower-cased fields, so it must already be lower case to match; a null field
        /// does not match.
        /// </summary>
        protected override bool IncludeItem(string searchString, ExtendedMobileContactPerson item)
        {
            if (item == null || searchString == null)
            {
                return true;
            }
            // Fields are tried in order (Company, Name, Description, PhoneNumber) and the first
            // match returns. For example, the search "+47" matches the phone number "+47 123" even
            // when no other field contains it.
            if (item.Company?.ToLower().Contains(searchString) == true)
            {
                return true;
            }
            if (item.Name?.ToLower().Contains(searchString) == true)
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
            return false;
        }
    }
}
