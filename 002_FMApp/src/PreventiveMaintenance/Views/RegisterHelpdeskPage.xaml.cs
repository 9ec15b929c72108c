/*
 * Wraps a RegisterHelpdeskViewModel supplied by the caller in a one-section form whose entries
 * read and write the view model's properties by name. SendHandler and MissingFieldsHandler are
 * wired before InitializeComponent. A send pops the page, and a list of missing fields is shown as
 * an alert. Topics come from an action sheet of AvailableTopics and are matched back by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Controls.Form;
using Common.Controls.Form.Entries;
using Common.Extensions;
using Common.Utilities;
using FMApp.PreventiveMaintenance.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.PreventiveMaintenance.Views
{
    /// <summary>
    /// Registers a helpdesk case on a room, building or asset: topic, description, placement and
    /// photos. Sending queues the case in the outbox and goes back.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegisterHelpdeskPage : ContentPage
    {
        /// <summary>
        /// Public field holding the same instance that serves as binding context.
        /// </summary>
        public RegisterHelpdeskViewModel ViewModel;

        public RegisterHelpdeskPage(RegisterHelpdeskViewModel viewModel)
        {
            ViewModel = viewModel;
            BindingContext = ViewModel;
            this.SetViewModel(ViewModel);
            ViewModel.SendHandler += ViewModel_SendHandler;
            ViewModel.MissingFieldsHandler += ViewModel_MissingFieldsHandler;
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, L.T("Back"));
            // EditView exists only after InitializeComponent, hence the order.
            EditView.Items = new List<FormSection>
            {
                new FormSection
                {
                    Children = new List<FormEntry>
                    {
                        new NavigateFormEntry(ViewModel, nameof(ViewModel.TopicName))
                        {
                            Label = L.T("Topic"),
                            IsRequired = true,
                            Clicked = Topic_Tapped
                        },
                        new TextMultiLineFormEntry(ViewModel, nameof(ViewModel.Description))
                        {
                            Label = L.T("Description"),
                            MinimumLines = 3
                        },
                        new TextFormEntry(ViewModel, nameof(ViewModel.PlacementDescription))
                        {
                            Label = L.T("Placement description")
                        },
                        new PhotoFormEntry(this, ViewModel, nameof(ViewModel.Photos))
                    }
                }
            };
        }

        async void Topic_Tapped()
        {
            var names = ViewModel.AvailableTopics.Select(t => t.Name).ToArray();
            var selected = await DisplayActionSheet(L.T("Topic"), L.T("Cancel"), null, names);
            // Cancelling returns text that matches no topic name, so Topic keeps its value; if two
            // topics share a name, the first one is taken.
            var topic = ViewModel.AvailableTopics.FirstOrDefault(t => t.Name == selected);
            if (topic != null)
                ViewModel.Topic = topic;
        }

        void ViewModel_SendHandler(object sender, EventArgs e)
        {
            // Pops the page, animated, once the view model reports the send; nothing is raised to
            // the caller.
            Navigation.PopAsyncFixed(true);
        }

        void ViewModel_MissingFieldsHandler(object sender, List<string> missingFields)
        {
            // For example, two missing names give the header, a colon, a blank line, then both
            // names joined by a comma and a space.
            DisplayAlert(L.T("Missing fields"), L.T("The following fields are required") + ":\n\n" + string.Join(", ", missingFields), L.T("OK"));
        }
    }
}
