using Common.Utilities;
using Common.ViewModels;
using FM.Rooms.Caching;
using FM.Service;
using System.Collections.Generic;

namespace FMApp.Common.ViewModels
{
    /// <summary>
    /// Downloads rooms one estate at a time and one page at a time, persisting each page, until the
    /// id list is empty or the user cancels.
    /// </summary>
    public class RoomOfflineDownloadViewModel : ActivityPopupViewModelBase
    {
        private readonly List<int> estateIds;
        private int estateCount;
        private int fetchedEstates;
        private bool isStopped;

        public RoomOfflineDownloadViewModel(List<int> ids)
        {
            // The caller's list is used directly and gets emptied while loading, so pass a copy if
            // it is still needed.
            estateIds = ids;
            estateCount = ids.Count;
        }

        public override void Start()
        {
            ButtonLabel = L.T("Cancel");
            IsBusy = true;
            ShowProgress = true;
            LoadNextEstate();
        }

        private void LoadNextEstate()
        {
            if (estateIds.Count == 0)
            {
                Completed();
                return;
            }

            int id = estateIds[0];
            estateIds.Remove(id);
            LoadEstate(id);
        }

        private void LoadEstate(int id, int pageNumber = 0)
        {
            // A failed page stops the chain and ends the popup with the failure text.
            WS.S.BeginGetRoomResponseForPlacement(id, 0, 0, pageNumber, (e, x) =>
            {
                IsBusy = false;
                ShowProgress = false;
                Label = L.T("Download failed");
            }, (RoomsResponse response) =>
            {
                RoomsReceived(response, id);
            });
        }

        private void RoomsReceived(RoomsResponse r, int estateId)
        {
            // The page is saved before the cancel check, so a response that comes in after Stop is
            // still kept.
            RoomReportCache.Instance.PersistRooms(r.Rooms);

            if (isStopped) // Don't load any more if the cancel button has already been pressed
                return;

            if (r.IsLastPage || r.Rooms.Count == 0)
            {
                // Done with this estate
                // Last page OR
                // A defense against responses counting more pages when
                // the current page is empty (which happens if the page number is too high)

                fetchedEstates++;
                // Example: with 4 estates, after the second one finishes the progress is 0.5. An
                // empty id list never gets here, so there is no division by zero.
                SetProgress((double)fetchedEstates/estateCount);
                LoadNextEstate();
            }
            else
            {
                // Fetch next page
                LoadEstate(estateId, r.PageNumber + 1);
            }
        }

        private void Completed()
        {
            IsBusy = false;
            ShowProgress = false;
            Label = L.T("Rooms for the selected estates are now available offline.");
            HeaderLabel = L.T("Done");
            ButtonLabel = L.T("OK");
        }

        public override void Stop()
        {
            IsBusy = false;
            isStopped = true;
        }
    }
}
