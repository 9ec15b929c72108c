/*
 * Shows a page listing contact persons: the constructor wraps the given list in a
 * ContactViewModel, binds the page to it, builds the XAML layout, and then adds one view per
 * contact person to ContentStackLayout in list order.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FM.Common.ViewModels;
using FM.Service;
using Common.Utilities;
using Common.Extensions;
using Language = Common.Utilities.Language;
using FMApp.Common.Controls;
using FMApp.Common.Views;

namespace FMApp.Common.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactPage : ContentPage
    {
        public ContactViewModel ViewModel;

        public ContactPage(List<MobileContactPerson> contactPersons)
        {
            ViewModel = new ContactViewModel(contactPersons);
            BindingContext = ViewModel;
            InitializeComponent();
            // Runs after InitializeComponent so that ContentStackLayout from the layout exists
            // before views are added to it.
            SetupUI();
            NavigationPage.SetBackButtonTitle(this, Language.Translate("Back"));
        }

        private void SetupUI()
        {
            foreach(MobileContactPerson contactPerson in ViewModel.ContactPersons)
            {
                // Each contact gets a CustomContactPersonView on iOS and a ContactPersonView on
                // every other platform.
                if(Device.OS == TargetPlatform.iOS)
                {
                    ContentStackLayout.Children.Add(new CustomContactPersonView(contactPerson));
                }
                else
                {
                    ContentStackLayout.Children.Add(new ContactPersonView(contactPerson));
                }
            }
        }

        void OKClicked() 
        {
            Navigation.PopAsyncFixed();
        }
    }
}
