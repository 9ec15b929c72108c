using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common.Controls;
using Common.Extensions;
using Common.Utilities;
using Common.Views;
using FM.PreventiveMaintenance.Caching;
using FM.PreventiveMaintenance.Utilities;
using FM.Service;
using FMApp.Common.Views;
using FMApp.PreventiveMaintenance.ViewModels;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;

namespace FMApp.PreventiveMaintenance.Views
{
	/// <summary>
	/// Report page of a work order or ticket: the reply button offers the view model's actions,
	/// Edit opens the work order editor, a tapped contact line offers mail/phone/sms, and the timer
	/// bar's stop scans the QR code that checks out.
	/// </summary>
	public class PMReportPage : FMReportPage
	{
		readonly PMReportViewModel ReportViewModel;

		public PMReportPage(PMReportViewModel viewModel) : base(viewModel)
		{
			ReportViewModel = viewModel;
			ReportViewModel.EditClicked += ViewModel_EditClicked;
			ReportViewModel.ContactLineClicked += ViewModel_ContactLineClicked;
			ReportViewModel.QrStopClicked += ViewModel_QrStopClicked;
			ReportViewModel.RefreshToolbar += ViewModel_RefreshToolbar;
			// The report's rebuild resets the toolbar too.
			ReportViewModel.ReportReady += (sender, report) => ViewModel_RefreshToolbar(sender, EventArgs.Empty);
		}

		void ViewModel_RefreshToolbar(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				ResetToolbar();
			});
		}

		public override async void ViewModel_ReplyClicked(object sender, EventArgs e)
		{
			if (ViewModel.HasOutboxItem)
			{
				ViewModel.Message = L.T("The task has an update in the outbox.");
				return;
			}

			var buttons = new List<BottomSheetButton>();
			foreach (var viewModelAction in ViewModel.Actions)
			{
				buttons.Add(new BottomSheetButton
				{
					Text = viewModelAction,
					ButtonCommand = new Command(() => Perform(viewModelAction))
				});
			}

			await Navigation.PushPopupAsync(new BottomSheet(buttons));
		}

		/// <summary>
		/// Check in/out is the QR scan that starts or stops the timer on this work order, and editing
		/// the linked ticket opens the ticket editor; every other action goes to the view model.
		/// </summary>
		async void Perform(string viewModelAction)
		{
			switch (WorkOrderUtilities.DisplayNameToAction(viewModelAction))
			{
				case WorkOrderMobileAction.CheckInOut:
					await ScanQr();
					break;
				case WorkOrderMobileAction.EditHelpDesk when ReportViewModel.Ticket != null:
					await Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(new FM.Common.Views.EditTicketPage(ReportViewModel.Ticket)));
					break;
				default:
					Action(viewModelAction);
					break;
			}
		}

		Task ScanQr()
		{
			var scan = ReportViewModel.HasTimerStarted ? WorkOrderMobileAction.StopQrScan : WorkOrderMobileAction.QrScan;
			return ReportViewModel.PerformAction(this, scan.GetDisplayName());
		}

		async void ViewModel_QrStopClicked(object sender, EventArgs e)
		{
			await ScanQr();
		}

		async void ViewModel_EditClicked(object sender, EventArgs e)
		{
			await ReportViewModel.PerformAction(this, WorkOrderMobileAction.Edit.GetDisplayName());
		}

		void ViewModel_ContactLineClicked(object sender, MobileContactPerson contact)
		{
			Navigation.PushPopupAsyncFixed(new ContactPopupPage(new ContactPopupViewModel(contact)));
		}
	}
}
