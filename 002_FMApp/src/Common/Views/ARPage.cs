/*
 * Drives the callout drawer of the AR view and turns a picked 3D element into a new asset or work
 * order. GetElementName fills the drawer and remembers the picked asset and BIM element. The
 * drawer's primary button then runs CreateRegistration, which takes a screenshot, records the
 * camera and pick positions on ViewModel.Selection, pauses AR and offers an action sheet. The
 * choice opens AddAssetPage or EditWorkOrderPage modally, with building, floor, room and map data
 * filled in. GetBimRooms supplies the BIM rooms of the selected building.
 */
using System;
using System.Threading.Tasks;
using Common.Controls;
using Common.Extensions;
using Common.Utilities;
using Calbedex.Shared.Geometry2D;
using FM.Assets.Caching;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Rooms.Caching;
using FM.Service;
using FMApp.Assets.Views;
using FMApp.Common.Controls;
using FMApp.DependencyServices;
using FMApp.PreventiveMaintenance.ViewModels;
using FMApp.PreventiveMaintenance.Views;
using BIMProxy;
using static Common.BimEngine.Loader;
using Common.DependencyServices;
using Xamarin.Forms;

namespace FMApp.Common.Views
{
    public class ARPage : ARPageBase
    {
		/// <summary>
		/// Floor plan view used to find the room that contains a map position.
		/// </summary>
		RoomDrawingTileMapView TileView;
		/// <summary>
		/// Asset linked to the last picked element, or null when that element has none; this
		/// decides which branch CreateRegistration takes.
		/// </summary>
		AssetMobile selectedAsset;
		/// <summary>
		/// Last picked BIM element; unlike selectedAsset, it is not cleared when a later pick
		/// returns none.
		/// </summary>
		BIMElement selectedBimElement;
        /// <summary>
        /// Room found during the last registration, or null when no room matched.
        /// </summary>
        int? SelectedRoomMasterID;

        public ARPage(RoomDrawingTileMapView tileView, BimSelection selection, LoadedModelData freeModelData, int viewFilterID)
            :base(selection, freeModelData, viewFilterID)
        {
			TileView = tileView;
        }

        public override void CreateCallout3D()
        {
            // The drawer starts hidden with its primary button disabled; GetElementName enables
            // the button once a title is known.
            Callout3D = new Drawer
            {
                PrimaryButtonCommand = new Command(CreateRegistration),
                FileStoreButtonCommand = new Command(OpenFileStore),
                PeelButtonCommand = new Command(Peel),
                InfoButtonCommand = new Command(OpenBIMElement),
                AssetButtonCommand = new Command(OpenAsset),
                PrimaryButtonEnabled = false,
                IsVisible = false
            };

            // Placed in the grid's first cell and raised so it draws above the other content in
            // that cell.
            MainGrid.Children.Add(Callout3D, 0, 0);
            MainGrid.RaiseChild(Callout3D);
            // Offset far below the screen so that it starts out of view.
            Callout3D.TranslationY = 100000;

            // Bottom padding keeps the drawer's buttons clear of the device's safe-area inset.
            Callout3D.BottomPadding = DependencyServiceFactory.AppUtils.GetSafeAreaInset().Bottom;

            // On desktop the drawer is centered at 80% of the shorter screen side; for example, a
            // 1920 by 1080 screen gives 0.8 × 1080 = 864 wide.
            if (Device.Idiom == TargetIdiom.Desktop)
            {
                var screen = DependencyService.Get<IAppUtils>().GetDeviceDimensions();

                Callout3D.HorizontalOptions = LayoutOptions.Center;
                Callout3D.WidthRequest = 0.8 * Math.Min(screen.Width, screen.Height);
            }
        }

        void OpenAsset()
        {
            // Does nothing until a pick has produced an asset.
            if (selectedAsset != null)
            {
                Navigation.PushAsyncFixed(new AssetReportPage(selectedAsset.MasterID, selectedAsset.Name));
            }
        }

        void OpenBIMElement()
        {
            if (selectedBimElement != null)
            {
                Navigation.PushAsyncFixed(new BIMElementPage(selectedBimElement));
            }
        }

        /// <summary>
        /// Lets the base class handle the callback first, then asks the view model for the
        /// element's title, asset and BIM element.
        /// </summary>
        public override void GetElementName(int elementID, Action<string, bool> callback)
        {
            base.GetElementName(elementID, callback);

            ViewModel.GetElementName(elementID, (title, assetMobile, bimElement) =>
            {
                // The lookup result is applied to the drawer on the main thread because it changes
                // UI.
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Cleared before the null check, so a pick never keeps the previous asset,
                    // even when there is no drawer.
                    selectedAsset = null;

                    if (Callout3D == null)
                        return;

                    Callout3D.AssetButtonVisible = false;

                    if (assetMobile != null)
                    {
                        selectedAsset = assetMobile;
                        Callout3D.AssetButtonVisible = true;
                    }

                    // Replaced only when one is found, so a pick without a BIM element leaves the
                    // previous one in place.
                    if (bimElement != null)
                    {
                        selectedBimElement = bimElement;
                    }

                    Callout3D.Title = title;
                    Callout3D.ShowBusyTitle = false;
                    Callout3D.PrimaryButtonEnabled = true;
                    // Stores the raw pick position; CreateRegistration later overwrites it with
                    // the position shifted by RenderOffset.
                    ViewModel.Selection.TargetPosition = pickInfo.Position;
                });
            });
        }

		/// <summary>
		/// Runs from the drawer's primary button. The screenshot arrives in a callback, and the
		/// rest runs on the main thread so the action sheet and modal pages can be shown.
		/// </summary>
		public override void CreateRegistration()
		{
            TakeScreenshot(screenshot =>
            {
                ViewModel.Selection.CubeViewScreenshotBytes = screenshot;

                Device.BeginInvokeOnMainThread(async () =>
                {
                    CloseCallout3D(true);

                    // Location of the new registration
                    ViewModel.Selection.LocationType = LocationType.Location3D;
                    // The eye and pick positions both get RenderOffset added, so every stored
                    // position is in the frame that Mapping.To2D converts to map coordinates.
                    ViewModel.Selection.WorldPosition = arCam.EyePos + ViewModel.FreeModelData.RenderOffset;
                    ViewModel.Selection.CameraDirection = arCam.GetViewDirection();
                    ViewModel.Selection.MapPosition = ViewModel.Selection.Mapping.To2D(ViewModel.Selection.WorldPosition.Value);

                    ViewModel.Selection.TargetPosition = pickInfo.Position + ViewModel.FreeModelData.RenderOffset;
                    ViewModel.Selection.TwinBIM = true;

                    // AR is paused before the action sheet and any modal page take over the
                    // screen.
                    AR?.OnPause();

                    // An element with an external ID but no linked asset lets the user create
                    // either an asset for it or a work order on it.
                    if (ViewModel.Selection != null && !string.IsNullOrEmpty(ViewModel.Selection?.ElementExternalID) && selectedAsset == null)
                    {
                        // The element's MapX and MapY go into the X and Z slots with Y at 0, so
                        // Mapping.To2D receives a point on the floor plane.
                        var bimMapPos = ViewModel.Selection.Mapping.To2D(new Calbedex.Shared.Geometry3D.Double3(selectedBimElement.MapX, 0, selectedBimElement.MapY));

                        var selectedRoomMasterID = TileView.SelectedRoomFromMapPosition(bimMapPos);
                        SelectedRoomMasterID = selectedRoomMasterID;
                        // A null room ID is passed to the cache lookup as 0.
                        var selectedRoom = RoomReportCache.Instance.GetRoom(selectedRoomMasterID ?? default(int));

                        // If the element's position matches no room, the camera's X and Z are
                        // tried instead, and bimMapPos is replaced as well.
                        if (selectedRoom == null && ViewModel.Selection.WorldPosition != null)
                        {
                            bimMapPos = ViewModel.Selection.Mapping.To2D(new Calbedex.Shared.Geometry3D.Double3(ViewModel.Selection.WorldPosition.Value.X, 0, ViewModel.Selection.WorldPosition.Value.Z));
                            selectedRoomMasterID = TileView.SelectedRoomFromMapPosition(bimMapPos);
                            SelectedRoomMasterID = selectedRoomMasterID;
                            selectedRoom = RoomReportCache.Instance.GetRoom(selectedRoomMasterID ?? default(int));
                        }

                        var options = new[] { L.T("Asset"), L.T("Work order") };

                        // The result is compared against the same L.T strings used as options, so
                        // Cancel or dismissing the sheet matches neither and does nothing.
                        var selection = await DisplayActionSheet(L.T("Select object type"), L.T("Cancel"), null, options);

                        if (selection == L.T("Asset"))
                        {
                            var newAsset = RpcUtilities.GetNewAsset();
                            newAsset.RelatedBuildingMasterID = ViewModel.Selection.Building.MasterID;
                            newAsset.ExternalID = ViewModel.Selection.ElementExternalID;
                            newAsset.RelatedFloorMasterID = ViewModel.Selection.Floor.MasterID;

                            if (selectedRoom != null)
                            {
                                newAsset.RelatedRoomMasterID = selectedRoom.MasterID;
                            }

                            // Map coordinates are copied only when both are numbers; a NaN from
                            // To2D leaves the asset's own values.
                            if (!double.IsNaN(bimMapPos.X) && !double.IsNaN(bimMapPos.Y))
                            {
                                newAsset.MapX = bimMapPos.X;
                                newAsset.MapY = bimMapPos.Y;
                            }

                            var addAssetPage = new AddAssetPage(newAsset, true);
                            await Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(addAssetPage));
                        }
                        else if (selection == L.T("Work order"))
                        {
                            // The placement names the building and the BIM element; room fields
                            // are added only when a room was found.
                            var placement = new PlacementResponse
                            {
                                BuildingMasterID = ViewModel.Selection.Building.MasterID,
                                BuildingName = ViewModel.Selection.Building.Name,
                                BIMElementName = selectedBimElement.Name,
                                BIMElementID = ViewModel.Selection.ElementID
                            };

                            if (selectedRoom != null)
                            {
                                placement.RoomName = selectedRoom.RoomName;
                                placement.RoomMasterID = selectedRoom.MasterID;
                            }

                            var newWorkOrder = RpcUtilities.GetEmptyWorkOrder();
                            var worldPos = ViewModel.Selection.Mapping.To2D(ViewModel.Selection.WorldPosition.Value);


                            // The work order is pinned where the user picked rather than where the
                            // camera stands, using the same RenderOffset shift.
                            var mapPosition = ViewModel.Selection.Mapping.To2D(pickInfo.Position + ViewModel.FreeModelData.RenderOffset);

                            if (!double.IsNaN(mapPosition.X) && !double.IsNaN(mapPosition.Y))
                            {
                                newWorkOrder.MapX = mapPosition.X;
                                newWorkOrder.MapY = mapPosition.Y;
                            }

                            newWorkOrder.FloorMasterID = ViewModel.Selection.Floor.MasterID;
                            newWorkOrder.DrawingMasterID = ViewModel.Selection.DrawingInfo.DrawingMasterID;
                            // Three placement images are built: the 3D screenshot with the pick,
                            // camera and world vectors plus the vertical field of view, and two 2D
                            // images from the same tile screenshot.
                            newWorkOrder.PlacementImages = new PlacementImages();
                            newWorkOrder.PlacementImages.Screenshot3D = new PlacementImage3D
                            {
                                CubeViewScreenshotBytes = ViewModel.Selection.CubeViewScreenshotBytes,
                                ClickDirectionX = pickInfo.Position.X,
                                ClickDirectionY = pickInfo.Position.Y,
                                ClickDirectionZ = pickInfo.Position.Z,
                                CameraDirectionX = ViewModel.Selection.CameraDirection.Value.X,
                                CameraDirectionY = ViewModel.Selection.CameraDirection.Value.Y,
                                CameraDirectionZ = ViewModel.Selection.CameraDirection.Value.Z,
                                WorldPositionX = ViewModel.Selection.WorldPosition.Value.X,
                                WorldPositionY = ViewModel.Selection.WorldPosition.Value.Y,
                                WorldPositionZ = ViewModel.Selection.WorldPosition.Value.Z,
                                YFov = arCam.FieldOfViewY
                            };

                            newWorkOrder.PlacementImages.Screenshot2DFar = new PlacementImage2D
                            {
                                TileViewScreenshotBytes = ViewModel.Selection.TileViewScreenshotBytes,
                            };

                            // The near image also carries the work order's map point, which is the
                            // point set above, or the empty work order's values when that check
                            // failed.
                            newWorkOrder.PlacementImages.Screenshot2DNear = new PlacementImage2D
                            {
                                TileViewScreenshotBytes = ViewModel.Selection.TileViewScreenshotBytes,
                                ClickX = newWorkOrder.MapX,
                                ClickY = newWorkOrder.MapY,
                            };

                            var viewModel = new EditWorkOrderViewModel(newWorkOrder, WorkOrderMobileAction.Add);
                            viewModel.SetPlacement(placement);
                            viewModel.WorkOrder.RelatedBIMElementName = selectedBimElement.Name;
                            viewModel.WorkOrder.RelatedBIMElementID = selectedBimElement.RenderColor;
                            var editWorkOrderPage = new EditWorkOrderPage(viewModel);
                            await Navigation.PushModalAsync(new ExtendedNavigationPage(editWorkOrderPage));
                        }
                    }
                    else if (selectedAsset != null)
                    {
                        var options = new[] { L.T("Work order") };

                        var selection = await DisplayActionSheet(L.T("Select object type"), L.T("Cancel"), null, options);

                        if (selection == L.T("Work order"))
                        {
                            // Building and room come from the asset itself, and the asset becomes
                            // the building part.
                            var placement = new PlacementResponse
                            {
                                BuildingMasterID = selectedAsset.RelatedBuildingMasterID,
                                BuildingName = selectedAsset.BuildingName,
                                RoomMasterID = selectedAsset.RelatedRoomMasterID,
                                RoomName = selectedAsset.RoomName,
                                BuildingPartMasterID = selectedAsset.MasterID,
                                BuildingPartName = selectedAsset.Name
                            };

                            var viewModel =
                            new EditWorkOrderViewModel(
                            RpcUtilities.GetEmptyWorkOrder(),
                            WorkOrderMobileAction.Add);
                            viewModel.SetPlacement(placement);

                            var editWorkOrderPage = new EditWorkOrderPage(viewModel);
                            await Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(editWorkOrderPage));
                        }
                    }
                });
            });
		}
        /// <summary>
        /// Resolves the selected building's BIM counterpart by its base ID, then loads that
        /// building's rooms.
        /// </summary>
        public override async Task<ResponseRoom> GetBimRooms()
        {
            try
            {
                
                var bimBuilding = await FM.Service.WS.Bim.BuildingGetByBaseIDAsync(ViewModel.Selection.Building.BIM_BuildingBaseID, true);

				return await FM.Service.WS.Bim.RoomGetForBuildingAsync(bimBuilding.ID);
            }
            catch (Exception e)
            {
                return null;
            }
      
        }
	}
}
