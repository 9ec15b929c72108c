/*
 * Drives a loading popup. Start shows a busy label with no cancel button. Completed then closes it
 * as OK, or OnFailed shows a failure label.
 */
using Xamarin.Forms;
using Common.ViewModels;
using Common.Utilities;

namespace FMApp.Common.Views 
{
	public class LoadDrawingViewModel : ActivityPopupViewModelBase
	{
		public override void Start()
		{
			IsBusy = true;
			Label = L.T("Loading..");
			ShowCancelButton = false;
		}

		public void Completed()
		{
			IsBusy = false;
			ShowProgress = false;
			DispatchClosedEvent(ClosedEvent.OkClicked);
		}

		/// <summary>
		/// Unlike Completed, this dispatches no closed event.
		/// </summary>
		public void OnFailed()
		{
			IsBusy = false;
			ShowProgress = false;
			Label = L.T("Download failed");
		}
	}
}
