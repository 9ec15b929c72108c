/*
 * Wraps a BuildingContactViewModel built from the building and two contact lists, and turns its
 * events into platform actions. Calls and text messages go out through tel: and sms: URIs, and a
 * new work order opens in a modal editor. A segmented control, filled after InitializeComponent
 * creates it, switches the view model between contact persons and suppliers. Search text from the
 * page is passed to the view model in lower case.
 */
using System;
using System.Collections.Generic;
using Common.Controls;
using Common.Extensions;
using Common.Utilities;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.Common.ViewModels;
using FMApp.PreventiveMaintenance.ViewModels;
using FMApp.PreventiveMaintenance.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.Common.Views
{
    /// <summary>
    /// A building's contact persons and suppliers, one list at a time: call, text, or start a
    /// work order on the building with the contact person.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BuildingContactPage : ContentPage
    {
        readonly BuildingContactViewModel ViewModel;

        public BuildingContactPage(Building building, List<ExtendedMobileContactPerson> contactPersons, List<ExtendedMobileContactPerson> suppliers)
        {
            // Null lists become empty ones, so the view model always receives two lists.
            ViewModel = new BuildingContactViewModel(building, contactPersons ?? new List<ExtendedMobileContactPerson>(), suppliers ?? new List<ExtendedMobileContactPerson>());
            // Both call events share one handler, since each supplies a person with a phone
            // number.
            ViewModel.ContactCallClicked += Call;
            ViewModel.SupplierCallClicked += Call;
            ViewModel.ContactMessageClicked += (s, person) => Device.OpenUri(new Uri($"sms:{person.PhoneNumber}"));
            ViewModel.AddWorkOrderClicked += AddWorkOrder;
            BindingContext = ViewModel;
            InitializeComponent();
            // The option ids are the enum names, which lets the ValueChanged handler below turn
            // SelectedOptionID back into a ContactPersonType with Enum.Parse. An id that doesn't
            // match an enum name would make that parse throw.
            TypeSegmentedControl.Children = new List<SegmentedControlOption>
            {
                new SegmentedControlOption(ContactPersonType.ContactPerson.ToString()) { Text = L.T("Contact persons") },
                new SegmentedControlOption(ContactPersonType.Supplier.ToString()) { Text = L.T("Suppliers") }
            };
            TypeSegmentedControl.ValueChanged += (s, e) =>
                ViewModel.SelectedType = (ContactPersonType)Enum.Parse(typeof(ContactPersonType), TypeSegmentedControl.SelectedOptionID);
            NavigationPage.SetBackButtonTitle(this, L.T("Back"));
        }

        void Call(object sender, MobileContactPerson person)
        {
            Device.OpenUri(new Uri($"tel:{person.PhoneNumber}"));
        }

        /// <summary>
        /// The new work order is placed on the building when there is one. The tapped person
        /// becomes its contact before the editor opens modally inside its own navigation page.
        /// </summary>
        async void AddWorkOrder(object sender, MobileContactPerson person)
        {
            var viewModel = new EditWorkOrderViewModel(RpcUtilities.GetEmptyWorkOrder(), WorkOrderMobileAction.Add);
            if (ViewModel.Building != null)
                viewModel.SetPlacement(new PlacementResponse { BuildingName = ViewModel.Building.Name, BuildingMasterID = ViewModel.Building.MasterID });
            viewModel.Contact = person;
            await Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(new EditWorkOrderPage(viewModel)), true);
        }

        void SearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // The view model matches against lower-cased fields.
            ViewModel.PerformSearch(e.NewTextValue?.ToLower());
        }
    }
}
