/*
 * Busy popup shown while room data is refreshed after a room lookup fails; UpdateProgress replaces
 * the label text, and Completed clears the busy state and reports success.
 */
using Common.ViewModels;
using Xamarin.Forms;

namespace FMApp.Assets.ViewModels
{
    public class PopupUpdateRoomsViewModel : ActivityPopupViewModelBase
    {
        public PopupUpdateRoomsViewModel()
            : base()
            {
                ButtonCommand = new Command(ButtonHandler);
                ShowButton = false;
            }

        public override void Start()
        {
            IsBusy = true;
            UpdateProgress(T("Could not find room, updating data.."));
        }

        public void UpdateProgress(string message)
        {
            Label = message;
        }

        public void Completed()
        {
            IsBusy = false;
            ShowProgress = false;
            DispatchClosedEvent(ClosedEvent.Success);
        }
    }
}
