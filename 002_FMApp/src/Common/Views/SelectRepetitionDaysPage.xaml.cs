/*
 * Builds seven switch cells in code after InitializeComponent has created DaysSection. Each cell
 * starts from the view model's SelectedDays and writes back to it when switched.
 */
using System.Globalization;
using Common.Extensions;
using FMApp.Common.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.Common.Views
{
	/// <summary>
	/// One switch per weekday (Monday = 1 ... Sunday = 7); Save reports the chosen days through the
	/// view model's SaveClicked.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SelectRepetitionDaysPage : ContentPage
	{
		public SelectRepetitionDaysViewModel ViewModel { get; }

		public SelectRepetitionDaysPage(SelectRepetitionDaysViewModel viewModel)
		{
			ViewModel = viewModel;
			this.SetViewModel(ViewModel);
			BindingContext = ViewModel;
			InitializeComponent();

			for (var day = 1; day <= 7; day++)
			{
				// Copied on each pass so every handler reports its own day, not the loop counter's
				// final value.
				var weekday = day;
				// day % 7 maps the 1-to-7 numbering onto DayNames, which starts at Sunday: 1 gives
				// Monday and 7 gives index 0, Sunday.
				var cell = new SwitchCell { Text = global::Common.Utilities.L.T(CultureInfo.InvariantCulture.DateTimeFormat.DayNames[day % 7]), On = ViewModel.SelectedDays.Contains(day) };
				cell.OnChanged += (sender, e) => ViewModel.UpdateSelection(weekday, e.Value);
				DaysSection.Add(cell);
			}
		}
	}
}
