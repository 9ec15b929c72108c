/*
 * Drives a progress popup for an image download. Start shows a waiting message at zero progress,
 * and each UpdateProgress call sets the label and the bar, closing the popup with success once the
 * percentage reaches 1.
 */
using Common.ViewModels;
using Xamarin.Forms;

namespace FMApp.Assets.ViewModels
{
    public class PopupDownloadOscImageViewModel : ActivityPopupViewModelBase
    {
        public PopupDownloadOscImageViewModel()
            : base()
            {
                ButtonCommand = new Command(ButtonHandler);
                ShowButton = false;
                
            }


        public override void Start()
        {
            IsBusy = true;
            ShowProgress = true;
            ButtonLabel = "";
            // Percentage runs from 0 to 1, and this message shows until real progress arrives.
            UpdateProgress(new OscImageProgress
            {
                Message = T("Waiting for camera.."),
                Percentage = 0.00
            });
        }

        public void UpdateProgress(OscImageProgress progress)
        {
            if (progress.Percentage > 0)
            {
                ButtonLabel = "";
            }
            // A value of 1 or more closes the popup; the label and bar are still set after that.
            if (progress.Percentage >= 1)
            {
                Completed();
            }

            Label = progress.Message;
            SetProgress(progress.Percentage);
        }

        private void Completed()
        {
            IsBusy = false;
            ShowProgress = false;
            DispatchClosedEvent(ClosedEvent.Success);
        }
    }

    /// <summary>
    /// Progress report passed to UpdateProgress, where Percentage is a fraction and 1 means done.
    /// </summary>
    public class OscImageProgress
    {
        public string Message;

        public double Percentage;
    }
}
