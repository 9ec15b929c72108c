/*
 * Collects a new reading for an asset's meter: read-only meter details plus editable value, date
 * and time fields, all bound to an AddEnergyMeasurementViewModel. The view model raises events
 * back to the page. The overflow prompt asks for confirmation and sends only on "Yes". The
 * negative-value and missing-value prompts show an alert and clear the value. A send closes the
 * page and then raises AddMeasurementSent. Closing pops the page modally or non-modally according
 * to the flag given at construction.
 */
using System;
using System.Collections.Generic;
using FM.Service;
using Common.Utilities;
using Common.Controls.Form;
using Common.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using FMApp.Assets.ViewModels;

namespace FMApp.Assets.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddEnergyMeasurement : ContentPage
    {
        public AddEnergyMeasurementViewModel ViewModel;
		public event EventHandler AddMeasurementSent;

        /// <summary>
        /// Assigned inside GetEditItems, so it stays null until SetupUI has run. Its MaxValue comes
        /// from the meter's OverflowValue.
        /// </summary>
        public FloatFormEntry readingEntry;

        /// <summary>
        /// Must match how the page was pushed, because Close uses it to choose the matching pop
        /// call.
        /// </summary>
        bool isModal;
		public AddEnergyMeasurement(AssetMobile asset, bool isModal = true)
        {
            ViewModel = new AddEnergyMeasurementViewModel(asset.Meter);
            ViewModel.SendHandler += Send_Clicked;
            ViewModel.PromptOverflowHandler += PromptOverflowUserAsync;
            ViewModel.PromptUnderflowHandler += PromptUnderflowUserAsync;
            ViewModel.PromptMissingValue += PromptMissingValueAsync;
            BindingContext = ViewModel;
            InitializeComponent();
            this.isModal = isModal;
            // Runs after InitializeComponent because it uses EditView and SendButton, which the
            // XAML creates.
            SetupUI();
        }

        void SetupUI()
        {
            EditView.Items = GetEditItems();

            // On iOS the send toolbar item has its icon cleared, and a left-side Cancel item is
            // added that closes the page without sending.
            if (Device.RuntimePlatform == Device.iOS)
            {
                SendButton.Icon = null;
                var cancelButton = new ToolbarItem()
                {
                    Text = L.T("Cancel"),
                    Order = ToolbarItemOrder.Primary,
                    Command = new Command(x => Close())
                };
                cancelButton.SetIsLeftBarButton(true);
                ToolbarItems.Add(cancelButton);
            }
        }

        void Close()
        {
            if (isModal)
            {
                Navigation.PopModalAsyncFixed();
            }
            else
            {
                Navigation.PopAsyncFixed();
            }
        }

        /// <summary>
        /// The assignment expression both stores the reading entry in readingEntry and places it in
        /// the list.
        /// </summary>
        List<FormSection> GetEditItems() => new List<FormSection>()
        {
            new FormSection()
            {
                Title = L.T("Meter"),
                Children = new List<FormEntry>()
                {
                    new LabelFormEntry(ViewModel, nameof(ViewModel.MeterNumber))
                    {
                        Label = L.T("Meter number")
                    },
                    new LabelFormEntry(ViewModel, nameof(ViewModel.MeterType))
                    {
                        Label = L.T("Meter type")
                    },
                    new LabelFormEntry(ViewModel, nameof(ViewModel.LatestMeasurement))
                    {
                        Label = L.T("Latest reading")
                    }
                }
            },
            new FormSection()
            {
                Title = L.T("Reading"),
                Children = new List<FormEntry>
                {
                    (readingEntry = new FloatFormEntry(ViewModel, nameof(ViewModel.MeterValue))
                    {
                            Label = L.T("Reading value"),
                            FocusOnCreate = true,
                            MaxValue = ViewModel.meterMobile.OverflowValue
                    }),
                    new DateFormEntry(ViewModel, nameof(ViewModel.MeasurementDate))
                    {
                        Label = L.T("Date")
                    },
                    new TimeFormEntry(ViewModel, nameof(ViewModel.MeasurementTime))
                    {
                        Label = L.T("Time")
                    }
                }
            }
        };

		/// <summary>
		/// "No" leaves the entered value in place so it can be edited; only "Yes" calls Send.
		/// </summary>
		async void PromptOverflowUserAsync(object sender, EventArgs e)
		{
			if (await DisplayAlert(L.T("Value is high"), L.T("Are you sure you want to save this value?"), L.T("Yes"), L.T("No")))
				ViewModel.Send();
		}

		async void PromptUnderflowUserAsync(object sender, EventArgs e)
		{
			await DisplayAlert(L.T("Value is negative"), L.T("A negative value is not allowed."), L.T("OK"));
			// Cleared only after the alert is dismissed, so the rejected value stays visible while
			// the alert is shown.
			ViewModel.MeterValue = null;
		}

		async void PromptMissingValueAsync(object sender, EventArgs e)
		{
			await DisplayAlert(L.T("Value is not set"), L.T("You must supply a value for a measurement."), L.T("OK"));
			ViewModel.MeterValue = null;
		}

		void Send_Clicked(object sender, EventArgs e)
		{
            // Close is not awaited, so AddMeasurementSent subscribers may run while the page is
            // still being popped.
            Close();
			AddMeasurementSent?.Invoke(this, null);
		}
    }
}
