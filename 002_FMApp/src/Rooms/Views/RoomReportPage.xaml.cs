/*
 * Shows a room report through a RoomReportViewModel and turns its events into navigation. An edit
 * request pushes EditRoomPage onto the navigation stack rather than modally. The view model's
 * RoomEdited is re-raised as this page's RoomEdited with null arguments, and a deletion pops this
 * page on the main thread.
 */
using System;
using Common.Extensions;
using FMApp.Assets.Views;
using FMApp.Common.ViewModels;
using FMApp.Common.Views;
using FMApp.Models;
using FMApp.Rooms.ViewModels;
using Xamarin.Forms;

namespace FMApp.Rooms.Views
{
    public class RoomReportPage : FMReportPage
    {
        RoomReportViewModel RoomViewModel;

        public event EventHandler RoomEdited;

        public RoomReportPage (int masterId, string title) 
            : base (new RoomReportViewModel (masterId, title))
        {
            RoomViewModel = (RoomReportViewModel)ViewModel;
			RoomViewModel.RoomDeleted += RoomViewModel_RoomDeleted;
            RoomViewModel.RoomEdited += RoomViewModel_RoomEdited;
            RoomViewModel.EditClicked += EditClicked;
		}

		async void EditClicked (object sender, EventArgs e)
		{
			// The edit page gets the view model's MasterID rather than the loaded room, so it does
			// not depend on the report having arrived.
			await Navigation.PushAsyncFixed(new EditRoomPage(RoomViewModel.MasterID));
		}

        void RoomViewModel_RoomEdited(object sender, EventArgs e)
        {
            RoomEdited?.Invoke(this, null);
        }

        private void RoomViewModel_RoomDeleted(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(() => Navigation.PopAsyncFixed());
		}
	}
}
