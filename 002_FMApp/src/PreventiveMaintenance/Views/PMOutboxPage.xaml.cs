/*
 * Merges the pending actions of the two outbox singletons into one list ordered by creation time,
 * and shows an empty label when there are none. The list is rebuilt on construction, on each
 * appearance, after a pull to refresh, and whenever either outbox raises Changed. The Changed
 * subscriptions last only while the page is visible, from OnAppearing to OnDisappearing.
 */
using System;
using System.Linq;
using Common.Caching.Synchronization;
using Common.Utilities;
using FM.PreventiveMaintenance.Caching;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.PreventiveMaintenance.Views
{
	/// <summary>
	/// The work order and help-desk actions still waiting to be sent, oldest first, each with the
	/// error of its last failed attempt. Pull to refresh sends them again.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PMOutboxPage : ContentPage
	{
		Outbox<WorkOrderAction> WorkOrderOutbox => Outbox<WorkOrderAction>.Instance;
		Outbox<HelpDeskAction> HelpDeskOutbox => Outbox<HelpDeskAction>.Instance;

		public PMOutboxPage()
		{
			InitializeComponent();
			Title = L.T("Outbox");
			EmptyLabel.Text = L.T("The outbox is empty");
			UpdateList();
		}

		void UpdateList()
		{
			// Both queues are cast to the shared OutboxAction base so they can be concatenated.
			// Each detail line is the creation time in the general short date-time format, plus "
			// - " and the last error when there is one.
			var actions = WorkOrderOutbox.GetAllActions().Cast<OutboxAction>()
				.Concat(HelpDeskOutbox.GetAllActions())
				.OrderBy(x => x.Created)
				.Select(x => new { Text = x.Description, Detail = x.Created.ToString("g") + (string.IsNullOrEmpty(x.LastError) ? "" : " - " + x.LastError) })
				.ToList();
			OutboxView.ItemsSource = actions;
			EmptyLabel.IsVisible = actions.Count == 0;
		}

		/// <summary>
		/// The rebuild touches the list view, so it is posted to the main thread.
		/// </summary>
		void WorkOrderOutbox_Changed(object sender, WorkOrderAction e) => Device.BeginInvokeOnMainThread(UpdateList);

		void HelpDeskOutbox_Changed(object sender, HelpDeskAction e) => Device.BeginInvokeOnMainThread(UpdateList);

		void OutboxView_Refreshing(object sender, EventArgs e)
		{
			WorkOrderOutbox.Fire(true);
			HelpDeskOutbox.Fire(true);
			UpdateList();
			// The refresh spinner is turned off only after the list has been rebuilt.
			OutboxView.IsRefreshing = false;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// Subscribing here and unsubscribing in OnDisappearing keeps the singletons from
			// holding on to the page while it is hidden.
			WorkOrderOutbox.Changed += WorkOrderOutbox_Changed;
			HelpDeskOutbox.Changed += HelpDeskOutbox_Changed;
			UpdateList();
		}

		protected override void OnDisappearing()
		{
			WorkOrderOutbox.Changed -= WorkOrderOutbox_Changed;
			HelpDeskOutbox.Changed -= HelpDeskOutbox_Changed;
			base.OnDisappearing();
		}
	}
}
