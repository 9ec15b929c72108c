/*
 * Shows a list of contact persons by adding one view per person to the page's stack layout, using
 * a different view class on Android than on other platforms.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using FM.Service;

using FMApp.PreventiveMaintenance.ViewModels;
using FMApp.Common.Controls;

using Common.Extensions;
using Common.Utilities;

namespace FMApp.PreventiveMaintenance.Views
{
    public partial class ContactPage : ContentPage
    {
        public ContactViewModel ViewModel;
        public ContactPage(List<MobileContactPerson> contactPersons)
        {
            // SetupUI reads ContactPersons from this view model, so it must be created before
            // SetupUI runs.
            ViewModel = new ContactViewModel(contactPersons);

            this.BindingContext = ViewModel;

            InitializeComponent();

            // Must run after InitializeComponent, because ContentStackLayout is declared in XAML
            // and exists only once the layout is loaded.
            SetupUI();

            //Change back button
            NavigationPage.SetBackButtonTitle(this, Language.Translate("Back"));

        }
        private void SetupUI()
        {
            foreach (var person in ViewModel.ContactPersons)
            {
                if (Device.OS == TargetPlatform.Android)
                {
                    ContentStackLayout.Children.Add(new CustomContactPersonView(person));
                }
                else
                {
                    ContentStackLayout.Children.Add(new ContactPersonView(person));
                }
            }
        }

        private void OKClicked()
        {
            // Pops this page off the navigation stack.
            this.Navigation.PopAsyncFixed();
        }

    }
}
