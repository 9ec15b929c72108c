/*
 * Builds a one-section form over an EditTicketViewModel, made from a building, a map position with
 * a lot, or an existing ticket, and reacts to the view model's two events. SendHandler and
 * MissingFieldsHandler are subscribed before InitializeComponent, so the page can answer them as
 * soon as it exists. The form entries read and write the view model's properties by name. A topic
 * is chosen from an action sheet that lists the view model's AvailableTopics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calbedex.Shared.Geometry2D;
using Common.Controls.Form;
using Common.Controls.Form.Entries;
using Common.Extensions;
using Common.Utilities;
using FM.Common.Caching;
using FM.Common.ViewModels;
using FM.Service;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FM.Common.Views
{
    /// <summary>
    /// Registers a new ticket: where it is, its topic and description. Sending queues it, raises
    /// OnSendCompleted and closes the (modal) page.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditTicketPage : ContentPage
    {
        /// <summary>
        /// Public field holding the same instance that serves as binding context and that
        /// OnSendCompleted passes to listeners.
        /// </summary>
        public EditTicketViewModel ViewModel;

        /// <summary>
        /// Raised each time the view model reports a send, carrying the view model, and always
        /// before the modal page is popped.
        /// </summary>
        public event EventHandler<EditTicketViewModel> OnSendCompleted;

        public EditTicketPage(Building building) : this(new EditTicketViewModel(building))
        {
        }

        public EditTicketPage(Double2 position, Lot lot) : this(new EditTicketViewModel(position, lot))
        {
        }

        public EditTicketPage(TicketMobile ticket) : this(new EditTicketViewModel(ticket))
        {
        }

        /// <summary>
        /// Every other constructor funnels here; a null view model throws at the first event
        /// subscription.
        /// </summary>
        public EditTicketPage(EditTicketViewModel viewModel)
        {
            ViewModel = viewModel;
            BindingContext = ViewModel;
            this.SetViewModel(ViewModel);
            ViewModel.SendHandler += ViewModel_SendHandler;
            ViewModel.MissingFieldsHandler += ViewModel_MissingFieldsHandler;
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, L.T("Back"));
            // EditView exists only after InitializeComponent, so the form can only be assigned
            // after that call.
            EditView.Items = new List<FormSection>
            {
                new FormSection
                {
                    Children = new List<FormEntry>
                    {
                        new LabelFormEntry(ViewModel, nameof(ViewModel.Placement))
                        {
                            Label = L.T("Placement")
                        },
                        new NavigateFormEntry(ViewModel, nameof(ViewModel.TopicName))
                        {
                            Label = L.T("Topic"),
                            IsRequired = true,
                            Clicked = Topic_Tapped
                        },
                        new TextMultiLineFormEntry(ViewModel, nameof(ViewModel.Description))
                        {
                            Label = L.T("Description"),
                            IsRequired = true,
                            MinimumLines = 3
                        }
                    }
                }
            };
        }

        async void Topic_Tapped()
        {
            // The cancel text and a null destructive button; the call returns the text of the
            // button that was tapped.
            var selected = await DisplayActionSheet(L.T("Topic"), L.T("Cancel"), null, ViewModel.AvailableTopics.Select(t => t.Name).ToArray());
            // The answer is matched back by name, so cancelling matches no topic and leaves Topic
            // as it was; if two topics share a name, the first one wins.
            var topic = ViewModel.AvailableTopics.FirstOrDefault(t => t.Name == selected);
            if (topic != null)
                ViewModel.Topic = topic;
        }

        void ViewModel_SendHandler(object sender, EventArgs e)
        {
            // Listeners are told while the page is still on the stack, then the modal closes.
            OnSendCompleted?.Invoke(this, ViewModel);
            Navigation.PopModalAsyncFixed(true);
        }

        void ViewModel_MissingFieldsHandler(object sender, List<string> missingFields)
        {
            // For example, two missing names give the header, a colon, a blank line, then both
            // names joined by a comma and a space.
            DisplayAlert(L.T("Missing fields"), L.T("The following fields are required") + ":\n\n" + string.Join(", ", missingFields), L.T("OK"));
        }
    }
}
