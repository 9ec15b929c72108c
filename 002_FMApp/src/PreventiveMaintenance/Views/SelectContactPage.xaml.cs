/*
 * Lets the user switch between four contact lists with a picker, narrow them with a search box,
 * and pick either a listed contact or the custom one. The choice leaves only through ItemSelected,
 * and the caller decides what happens next. Types and the picker's labels are parallel arrays: the
 * label at index i names the type at index i, so the picker index converts straight to the view
 * model's SelectedType.
 */
using System;
using System.Collections.Generic;
using Common.Extensions;
using Common.Utilities;
using FM.Service;
using FMApp.PreventiveMaintenance.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.PreventiveMaintenance.Views
{
	/// <summary>
	/// Picks the work order's contact among the team members, the building's contact persons and
	/// the reporters, or takes a custom contact typed in.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SelectContactPage : ContentPage
	{
		/// <summary>
		/// Order must match the labels given to TypePicker in the constructor.
		/// </summary>
		static readonly ContactTypeEnum[] Types = { ContactTypeEnum.TeamMember, ContactTypeEnum.ContactPerson, ContactTypeEnum.Reporter, ContactTypeEnum.Custom };

		readonly SelectContactViewModel ViewModel;

		public event EventHandler<MobileContactPerson> ItemSelected;

		public SelectContactPage(List<ExtendedMobileContactPerson> teamMembers, List<ExtendedMobileContactPerson> contactPersons, List<ExtendedMobileContactPerson> reporters)
		{
			ViewModel = new SelectContactViewModel(teamMembers, contactPersons, reporters);
			this.SetViewModel(ViewModel);
			BindingContext = ViewModel;
			InitializeComponent();

			TypePicker.ItemsSource = new List<string> { L.T("Team members"), L.T("Contact persons"), L.T("Reporters"), L.T("Custom") };
			// Starts the picker on the view model's current type; a type not in Types gives -1,
			// which leaves nothing selected.
			TypePicker.SelectedIndex = Array.IndexOf(Types, ViewModel.SelectedType);
		}

		void TypePicker_SelectedIndexChanged(object sender, EventArgs e)
		{
			// An index of -1 means no selection and leaves SelectedType unchanged.
			if (TypePicker.SelectedIndex >= 0)
				ViewModel.SelectedType = Types[TypePicker.SelectedIndex];
		}

		void SearchTextChanged(object sender, TextChangedEventArgs e)
		{
			ViewModel.PerformSearch(e.NewTextValue);
		}

		void ContactView_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			// The selection is cleared so the tapped row does not stay highlighted.
			ContactView.SelectedItem = null;
			if (e.Item is MobileContactPerson contact)
				ItemSelected?.Invoke(this, contact);
		}

		void CustomButton_Clicked(object sender, EventArgs e)
		{
			// Hands over the view model's custom contact as it stands at the moment of the click.
			ItemSelected?.Invoke(this, ViewModel.CustomMobileContactPerson);
		}
	}
}
