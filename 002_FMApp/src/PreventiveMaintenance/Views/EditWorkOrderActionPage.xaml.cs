using System;
using System.Collections.Generic;
using Common.Caching.Synchronization;
using Common.Extensions;
using Common.Utilities;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.PreventiveMaintenance.ViewModels;
using FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.PreventiveMaintenance.Views
{
	/// <summary>
	/// The form of one work order or ticket action. The action picks its view model by name
	/// (Comment: AddNoteViewModel, Approve: AcceptCompletionViewModel, ...). An action without a
	/// form is queued at once and the page is not shown (PushToNavigation is false).
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class EditWorkOrderActionPage : ContentPage
	{
		readonly PMActionViewModel ViewModel;
		bool sendClickedOnce = false;

		/// <summary>Whether the action has a form to show; otherwise it has already been queued.</summary>
		public bool PushToNavigation => ViewModel != null;

		public EditWorkOrderActionPage(WorkOrderMobileAction action, WorkOrderMobile workOrder, TicketMobile ticket = null)
		{
			ViewModel = CreateViewModel(action, workOrder, ticket);
			if (ViewModel == null)
			{
				QueueWithoutForm(action, workOrder, ticket);
				return;
			}

			ViewModel.Action = action;
			// The "Send ticket" footer is offered only when one of the help-desk objects has topics.
			ViewModel.HasAvailableTopics = ViewModel.HelpDeskObjects.Exists(x => x.AvailableTopicMasterIds?.Count > 0);
			this.SetViewModel(ViewModel);
			BindingContext = ViewModel;
			ViewModel.SendHandler += ViewModel_SendHandler;
			ViewModel.MissingFieldsHandler += ViewModel_MissingFieldsHandler;
			ViewModel.DisplayErrorHandler += ViewModel_DisplayErrorHandler;
			ViewModel.NavigateToPageHandler += ViewModel_NavigateToPageHandler;
			ViewModel.PopPageHandler += ViewModel_PopPageHandler;
			ViewModel.AddReportingClicked += ViewModel_AddReportingClicked;

			InitializeComponent();

			EditView.Items = ViewModel.GetFormItems(this);
			NavigationPage.SetBackButtonTitle(this, L.T("Back"));
		}

		static PMActionViewModel CreateViewModel(WorkOrderMobileAction action, WorkOrderMobile workOrder, TicketMobile ticket)
		{
			switch (action)
			{
				case WorkOrderMobileAction.Comment:
				case WorkOrderMobileAction.AddCommentWithAttachments:
					return new AddNoteViewModel(workOrder);
				case WorkOrderMobileAction.Approve:
					return new AcceptCompletionViewModel(workOrder);
				case WorkOrderMobileAction.AssignToUser:
					return new AssignToEmployeeViewModel(workOrder);
				case WorkOrderMobileAction.TimeConsumption:
					return new AddTimeConsumptionViewModel(workOrder);
				case WorkOrderMobileAction.Complete:
				case WorkOrderMobileAction.CompleteAndClose:
				case WorkOrderMobileAction.CreateWorkOrderAndCloseAsPlaced:
				case WorkOrderMobileAction.CreateWorkOrderAndCloseAsNotPlaced:
					return new CompleteAndCloseViewModel(workOrder);
				case WorkOrderMobileAction.RejectCompletion:
					return new DispatcherRejectEmployeeCompletionViewModel(workOrder);
				case WorkOrderMobileAction.RegisterPartialProgress:
					return new EmployeeCompleteAndSendToDispatcherViewModel(workOrder);
				case WorkOrderMobileAction.EmployeeCompletionAcceptedByDispatcher:
					return new EmployeeCompletionAcceptedByDispatcherViewModel(workOrder);
				case WorkOrderMobileAction.ExternalApproveOrder:
					return new ExternalApproveOrderViewModel(workOrder);
				case WorkOrderMobileAction.ItemIsCompletedExternal:
					return new ExternalCompletedViewModel(workOrder);
				case WorkOrderMobileAction.RejectResponse:
					return new ExternalRejectedViewModel(workOrder);
				case WorkOrderMobileAction.SendToDispatcher:
					return new ExternalSendToDispatcherViewModel(workOrder);
				case WorkOrderMobileAction.RejectAndClose:
					return new RejectAndCloseViewModel(workOrder);
				case WorkOrderMobileAction.Reject:
					return new RejectCompletionViewModel(workOrder);
				case WorkOrderMobileAction.RejectHelpDesk:
					return new RejectHelpDeskViewModel(ticket);
				case WorkOrderMobileAction.Reopen:
					return new ReopenWorkOrderViewModel(workOrder, ticket);
				case WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToCustomer:
					return new SendMessageToCustomerViewModel(workOrder);
				case WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToExternal:
					return new SendMessageToExternalViewModel(workOrder);
				case WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToReporter:
					return new SendMessageToReporterViewModel(workOrder, ticket);
				default:
					return null;
			}
		}

		/// <summary>
		/// A status change that needs no input (Stop, Ready, Finish, WorkDone, ...) goes to the
		/// outbox of its object as it is.
		/// </summary>
		static void QueueWithoutForm(WorkOrderMobileAction action, WorkOrderMobile workOrder, TicketMobile ticket)
		{
			if (workOrder != null)
			{
				Outbox<WorkOrderAction>.Instance.AddAction(new WorkOrderAction(workOrder, action));
				Outbox<WorkOrderAction>.Instance.Fire(false);
			}
			else if (ticket != null)
			{
				Outbox<TicketAction>.Instance.AddAction(new TicketAction(ticket, TicketMobileAction.Save));
				Outbox<TicketAction>.Instance.Fire(false);
			}
		}

		void ViewModel_SendHandler(object sender, EventArgs e)
		{
			// A second tap while the page closes must not send twice.
			if (sendClickedOnce)
				return;
			sendClickedOnce = true;
			Navigation.PopModalAsyncFixed();
		}

		void ViewModel_MissingFieldsHandler(object sender, List<string> missingFields)
		{
			DisplayAlert(L.T("Missing fields"), L.T("The following fields are required") + ":\n\n" + string.Join(", ", missingFields), L.T("OK"));
		}

		void ViewModel_DisplayErrorHandler(object sender, List<string> texts)
		{
			DisplayAlert(texts[0], texts[1], L.T("OK"));
		}

		void ViewModel_NavigateToPageHandler(object sender, Page page)
		{
			Navigation.PushAsyncFixed(page);
		}

		void ViewModel_PopPageHandler(object sender, EventArgs e)
		{
			Navigation.PopAsyncFixed();
		}

		/// <summary>
		/// "Send ticket": a ticket is registered on one of the work order's help-desk objects; with
		/// several, the user picks one.
		/// </summary>
		async void ViewModel_AddReportingClicked(object sender, EventArgs e)
		{
			var objects = ViewModel.HelpDeskObjects;
			if (objects.Count == 0)
				return;
			var info = objects[0];
			if (objects.Count > 1)
			{
				var names = objects.ConvertAll(x => x.Name);
				var chosen = await DisplayActionSheet(CompletionTitle, L.T("Cancel"), null, names.ToArray());
				var index = names.IndexOf(chosen);
				if (index < 0)
					return;
				info = objects[index];
			}
			await Navigation.PushAsyncFixed(new RegisterHelpdeskPage(new RegisterHelpdeskViewModel(info)));
		}

		string CompletionTitle => string.IsNullOrEmpty(ViewModel.CompletionButtonText) ? L.T("Send ticket") : ViewModel.CompletionButtonText;
	}
}
