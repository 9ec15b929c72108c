/*
 * Shows a busy popup with a text label while the drawing hierarchy loads. The caller changes the
 * text with UpdateProgress and closes the popup with Completed, which reports success.
 */
using Common.ViewModels;
using Xamarin.Forms;

namespace FMApp.Assets.ViewModels
{
    public class PopupDrawingSelectionViewModel : ActivityPopupViewModelBase
    {
        public PopupDrawingSelectionViewModel()
            : base()
            {
                ButtonCommand = new Command(ButtonHandler);
                ShowButton = false;
            }

        public override void Start()
        {
            IsBusy = true;
            UpdateProgress(T("Retrieving drawing hierarchy.."));
        }

        public void UpdateProgress(string message)
        {
            Label = message;
        }

        /// <summary>
        /// No failure path exists, so the caller must call this to end the busy state.
        /// </summary>
        public void Completed()
        {
            IsBusy = false;
            ShowProgress = false;
            DispatchClosedEvent(ClosedEvent.Success);
        }
    }
}
