/*
 * Wraps a SelectRepetitionViewModel around a plan and wires its events to the caller and to
 * alerts. The type, interval and end date controls are set from the view model after
 * InitializeComponent. Weekday choice goes to a SelectRepetitionDaysPage, whose result comes back
 * as a sorted comma-separated string. Save reaches the caller as RepetitionSelected with the view
 * model's plan. Description text updates are applied on the main thread and forwarded through
 * RepetitionTextChangedHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Extensions;
using Common.Utilities;
using FM.Service;
using FMApp.Common.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.Common.Views
{
	/// <summary>
	/// Edits a work order's repetition plan: never, or every n weeks (on chosen weekdays), months or
	/// years from a first date to an optional last one. Save reports the plan; the server's
	/// description of it is passed on while it changes.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SelectRepetitionPage : ContentPage
	{
		readonly SelectRepetitionViewModel ViewModel;

		public event EventHandler<PreventivePlanMobile> RepetitionSelected;
		public event EventHandler<string> RepetitionTextChangedHandler;

		/// <summary>Without a plan, a new one starts as "never", every 1 from today.</summary>
		public SelectRepetitionPage(PreventivePlanMobile plan)
		{
			ViewModel = new SelectRepetitionViewModel(plan ?? new PreventivePlanMobile
			{
				IntervalType = PlanIntervalMobileTypeEnum.Never,
				Interval = 1,
				StartDateUTC = DateTime.Today,
				Weekdays = ""
			});
			this.SetViewModel(ViewModel);
			BindingContext = ViewModel;
			ViewModel.SelectRepetitionHandler += ViewModel_SelectRepetitionHandler;
			ViewModel.RefreshDescriptionText += ViewModel_RefreshDescriptionText;
			ViewModel.PromptTooHighInterval += ViewModel_PromptTooHighInterval;
			ViewModel.PromptInvalidEndDate += ViewModel_PromptInvalidEndDate;

			InitializeComponent();

			IntervalTypePicker.ItemsSource = new List<string> { L.T("Never"), L.T("Weekly"), L.T("Monthly"), L.T("Yearly") };
			IntervalTypePicker.SelectedItem = ViewModel.IntervalType;
			IntervalEntry.Text = ViewModel.Interval.ToString();
			// The end date picker keeps its default date unless the plan already has a last date.
			if (ViewModel.LastGeneratedWorkOrder.HasValue)
				EndDatePicker.Date = ViewModel.LastGeneratedWorkOrder.Value;
		}

		void IntervalEntry_Unfocused(object sender, EventArgs e)
		{
			// Text that isn't a positive whole number is ignored, and the entry is reset to the
			// view model's value in every case. For example, "0" or "abc" restores the old
			// interval, while "3" sets 3.
			if (int.TryParse(IntervalEntry.Text, out var interval) && interval > 0)
				ViewModel.Interval = interval;
			IntervalEntry.Text = ViewModel.Interval.ToString();
		}

		void EndDatePicker_DateSelected(object sender, DateChangedEventArgs e)
		{
			ViewModel.LastGeneratedWorkOrder = e.NewDate;
		}

		void DaysButton_Clicked(object sender, EventArgs e)
		{
			// Weekdays is parsed leniently and null counts as empty. For example, "1,3,x," yields
			// [1, 3], because unparsable and empty parts become 0 and are dropped.
			var days = (ViewModel.Plan.Weekdays ?? "").Split(',').Select(x => int.TryParse(x, out var day) ? day : 0).Where(x => x > 0).ToList();
			var daysViewModel = new SelectRepetitionDaysViewModel(days);
			daysViewModel.SaveClicked += DaysViewModel_SaveClicked;
			Navigation.PushAsyncFixed(new SelectRepetitionDaysPage(daysViewModel));
		}

		void DaysViewModel_SaveClicked(object sender, EventArgs e)
		{
			var daysViewModel = (SelectRepetitionDaysViewModel)sender;
			// The handler unsubscribes itself, so the days view model stops holding a reference to
			// this page once the choice is made.
			daysViewModel.SaveClicked -= DaysViewModel_SaveClicked;
			// Days are stored sorted, e.g. a selection of 5, 1 and 3 becomes "1,3,5".
			ViewModel.Days = string.Join(",", daysViewModel.SelectedDays.OrderBy(x => x));
			Navigation.PopAsyncFixed();
		}

		void ViewModel_SelectRepetitionHandler(object sender, EventArgs e)
		{
			RepetitionSelected?.Invoke(this, ViewModel.Plan);
		}

		void ViewModel_RefreshDescriptionText(object sender, string text)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				ViewModel.DescriptionText = text;
				RepetitionTextChangedHandler?.Invoke(this, text);
			});
		}

		void ViewModel_PromptTooHighInterval(object sender, EventArgs e)
		{
			DisplayAlert(L.T("Too high interval"), L.T("The interval can be at most 1000"), L.T("OK"));
		}

		void ViewModel_PromptInvalidEndDate(object sender, EventArgs e)
		{
			DisplayAlert(L.T("Invalid end date"), L.T("The last work order must come after the next work order"), L.T("OK"));
		}
	}
}
