/*
 * Busy popup shown while connecting to an external camera, with no progress bar at the start.
 * UpdateLabel changes only the text; UpdateProgress takes an OscImageProgress and closes the popup
 * with success once the percentage reaches 1.
 */
using Common.ViewModels;
using Xamarin.Forms;

namespace FMApp.Assets.ViewModels
{
    public class PopupOpenOscViewModel : ActivityPopupViewModelBase
    {
        public PopupOpenOscViewModel()
            : base()
            {
                ButtonCommand = new Command(ButtonHandler);
                ShowButton = false;
                
            }


        public override void Start()
        {
            IsBusy = true;
            ShowProgress = false;
            // The start message goes through L.UT directly rather than through T.
            UpdateLabel(global::Common.Utilities.L.UT("Forbinder til eksternt kamera.."));
        }

        public void UpdateLabel(string info)
        {
            Label = info;
        }

        public void UpdateProgress(OscImageProgress progress)
        {
            if (progress.Percentage > 0)
            {
                ButtonLabel = "";
            }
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
}
