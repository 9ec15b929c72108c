/*
 * Drives a loading popup: Start shows busy, Completed stops progress and raises Closed, and
 * OnFailed stops progress but keeps the popup open with a failure label.
 */
using Common.ViewModels;
using Common.Utilities;

namespace FMApp.Common.ViewModels
{
	public class DownloadReportViewModel : ActivityPopupViewModelBase
	{		
		public override void Start()
		{
			IsBusy = true;
			Label = L.T("Loading..");
		}

		public void Completed()
		{
			IsBusy = false;
			ShowProgress = false;
			DispatchClosedEvent(ClosedEvent.Closed);
		}

	    public void OnFailed()
	    {
	        IsBusy = false;
	        ShowProgress = false;
	        Label = L.T("Download failed");
	    }
	}
}
