/*
 * Hosts a page for picking a room in a building, shown either as a searchable list or as a tiled
 * floor drawing. A segmented control switches between the two views, and its choice is saved in
 * the user cache config. The constructor builds the view model, subscribes to its events and runs
 * a first update. Selections from the list, the drawing and the view model are passed on through
 * the page's own RoomSelected, PositionSelected and FloorInfoSelected events. Floors are picked in
 * a SelectFloorPage popup. The drawing view is created on the main thread the first time a drawing
 * is chosen, then reused, and it sends its status back into the view model.
 */
using System;
using Xamarin.Forms;
using FM.Service;
using System.Collections.Generic;
using Calbedex.Shared.Geometry2D;
using System.Linq;
using Common.Utilities;
using Xamarin.Forms.Xaml;
using FM.Common.Caching;
using FM.Common.Models;
using Common.Extensions;
using Common.Controls;
using Common.Converters;

namespace FMApp.Common.Views
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class SelectRoomPage : ContentPage
  {
    public FMApp.Common.ViewModels.SelectRoomViewModel ViewModel;
    FMApp.Common.Controls.RoomDrawingTileMapView TileView;
    /// <summary>
    /// Set once the page has appeared. Before that, ScrollToRow stores the requested row in
    /// IndexToScrollTo, and OnAppearing performs the scroll.
    /// </summary>
    bool ReadyToScrollToList;
    int IndexToScrollTo;
    ToolbarItem clearButton;

    public event EventHandler<RoomMobile> RoomSelected;
    public event EventHandler<FMApp.Common.ViewModels.RoomMobileAndMapPos> PositionSelected;
    public event EventHandler<FloorInfo> FloorInfoSelected;

    public ToolbarItem ClearButton { get => clearButton;
      set {
        // Skips the property-changed notification when the same item is assigned again.
        if (Equals(clearButton, value)) return;
        clearButton = value;
        OnPropertyChanged();
      }
    }

    public SelectRoomPage(int buildingMasterId, int selectedRoomMasterID, Double2? mapPos = null, bool positionSelectable = false)
    {
      InitializeComponent();
      this.ViewModel = new FMApp.Common.ViewModels.SelectRoomViewModel(buildingMasterId, selectedRoomMasterID, mapPos, positionSelectable);
      this.BindingContext = this.ViewModel;
      this.ViewModel.ScrollToRow += ScrollToRow;
      this.ViewModel.SelectFloorClicked += ViewModel_SelectFloorClicked;
      this.ViewModel.AllRoomsSelected += ViewModel_AllRoomsSelected;
      this.ViewModel.RoomSelected += ViewModel_RoomSelected;
      this.ViewModel.PositionSelected += ViewModel_PositionSelected;
      this.ViewModel.DrawingSelected += ViewModel_DrawingSelected;
      this.ViewModel.FloorContainsNoDrawings += ViewModel_FloorContainsNoDrawings;
      this.ViewModel.Update(true);

      // The options must be in place before SelectedOptionID is restored from config, and
      // UpdateVisibility below parses that ID into the view mode.
      ViewTypeSegmentedControl.Children = GetSegmentedControlOptions();
      ViewTypeSegmentedControl.SelectedOptionID = UserCache.Instance.Config.RoomListType.ToString();
      ViewTypeSegmentedControl.ValueChanged += ViewTypeSegmentedControl_ValueChanged;
      this.SetToolbarTitleCommand(ViewModel.SelectFloorCommand);

      // Clearing sends the same "All rooms" selection as the view model's AllRoomsSelected event,
      // with MasterID 0.
      ClearButton = new ToolbarItem()
      {
        Icon = "Close_white.png",
        Text = L.T("Clear"),
        Command = new ClickCommand(() => ViewModel_AllRoomsSelected(this, null)),
        Order = ToolbarItemOrder.Primary,
        Priority = 1
      };
      // Queued on the main thread, so it runs after the constructor finishes. The clear button is
      // shown only if a room or position was already selected at that point, and this check is not
      // repeated here.
      Device.BeginInvokeOnMainThread(() =>
      {
        if (ViewModel.HasSelectedPosition || ViewModel.HasSelectedRoom)
        {
          if (!ToolbarItems.Contains(ClearButton))
            ToolbarItems.Add(ClearButton);
        }
        else
        {
          if (ToolbarItems.Contains(ClearButton))
            ToolbarItems.Remove(ClearButton);
        }
      });
      UpdateVisibility();
    }


    bool firstTimeAppearing = true;
    /// <summary>
    /// The room sent has MasterID 0 and the current building's ID. DispatchRoomSelected saves 0 as
    /// the last used room.
    /// </summary>
    void ViewModel_AllRoomsSelected(object sender, EventArgs e)
    {
      DispatchRoomSelected(new RoomMobile() { MasterID = 0, Name = L.T("All rooms"), BuildingMasterId = ViewModel.BuildingMasterID });
    }

    void ViewModel_FloorContainsNoDrawings(object sender, EventArgs e)
    {
      DisplayAlert(L.T("No floor plans"), L.T("No drawing exists for this level"), L.T("Close"));
    }

    void ViewModel_DrawingSelected(object sender, int masterID)
    {
      SetDrawing(masterID);
    }

    void ViewModel_SelectFloorClicked(object sender, EventArgs e)
    {
      // The third argument is true whenever the page is not in drawing mode.
      var floorPage = new SelectFloorPage(ViewModel.BuildingMasterID, ViewModel.Floor?.MasterID, ViewModel.ViewMode != RoomListType.Drawing);
      floorPage.FloorSelected += FloorSelected;
      Navigation.PushPopupAsyncFixed(floorPage);
    }

    void ViewTypeSegmentedControl_ValueChanged(object sender, EventArgs e)
    {
      UpdateVisibility();
    }

    private void UpdateVisibility()
    {
      var val = ViewTypeSegmentedControl.SelectedOptionID;
      // Enum.Parse throws if the option ID is not a RoomListType name. A mode other than Drawing
      // or List leaves visibility as it is, but the config is still saved.
      ViewModel.ViewMode = (RoomListType)Enum.Parse(typeof(RoomListType), val); switch (ViewModel.ViewMode)
      {
        case RoomListType.Drawing:
          {
            this.DrawingGrid.IsVisible = true;
            this.ListStack.IsVisible = false;
            UserCache.Instance.Config.RoomListType = RoomListType.Drawing;
          }
          break;
        case RoomListType.List:
          {
            this.DrawingGrid.IsVisible = false;
            this.ListStack.IsVisible = true;
            UserCache.Instance.Config.RoomListType = RoomListType.List;
          }
          break;
      }
      UserCache.Instance.Config.Save();
    }

    protected override void OnAppearing()
    {
      base.OnAppearing();
      ReadyToScrollToList = true;

      // Because 0 also means nothing is pending, a deferred scroll to row 0 is dropped here.
      if (IndexToScrollTo > 0)
      {
        RoomList?.ScrollToRow(IndexToScrollTo);
        IndexToScrollTo = 0;
      }

      // The floor popup opens by itself only on the first appearance, and only when no floor is
      // selected.
      if (firstTimeAppearing && ViewModel.NoFloorSelected)
      {
        ViewModel_SelectFloorClicked(null, EventArgs.Empty);
      }
      SetMapVisibility(true);
      firstTimeAppearing = false;
    }

    protected override void OnDisappearing()
    {
      base.OnDisappearing();
      SetMapVisibility(false);
    }

    void SetMapVisibility(Boolean visible)
    {
      // The tile renderer is hidden and shown only on Android. On other platforms appearing and
      // disappearing leave it unchanged.
      if (Device.RuntimePlatform == Device.Android)
      {
        TileView?.SetRendererVisibility(visible);
      }
    }

    /// <summary>
    /// Always runs on the main thread. If the page has not yet appeared, the index is kept for
    /// OnAppearing.
    /// </summary>
    void ScrollToRow(object sender, int index)
    {
      Device.BeginInvokeOnMainThread(() =>
      {
        if (ReadyToScrollToList)
        {
          RoomList?.ScrollToRow(index);
        }
        else
        {
          IndexToScrollTo = index;
        }
      });
    }

    void FloorSelected(object sender, FloorInfo f)
    {
      // A new floor clears the room selection. The handler unsubscribes so the popup page holds no
      // reference back to this page.
      ViewModel.SelectedRoomMasterID = 0;
      (sender as SelectFloorPage).FloorSelected -= FloorSelected;
      if (ViewModel.Floor != null)
      {
        // The list scrolls back to the top only when the floor actually changes. For example, with
        // current floor 5 and a null f, 0 differs from 5, so it scrolls.
        if (ViewModel.Floor.MasterID != (f?.MasterID ?? 0))
        {
          ScrollToRow(null, 0);
        }
      }
      ViewModel.Floor = f;
      ViewModel.Update(true);
      FloorInfoSelected?.Invoke(this, f);
      Navigation.PopPopupAsyncFixed();
    }

    protected override Boolean OnBackButtonPressed()
    {
      // The view model is disposed only on the hardware back button, not on other ways of leaving
      // the page.
      ViewModel?.Dispose();
      return base.OnBackButtonPressed();
    }

    void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
      var room = e.SelectedItem as RoomMobile;
      DispatchRoomSelected(room);
    }

    void ViewModel_RoomSelected(object sender, RoomMobile room)
    {
      DispatchRoomSelected(room);
    }

    /// <summary>
    /// A null room, such as a cleared list selection, is not saved to config but is still raised to
    /// subscribers.
    /// </summary>
    void DispatchRoomSelected(RoomMobile room)
    {
      if (room != null)
      {
        var cache = FM.Common.Caching.UserCache.Instance;
        cache.Config.LastUsedRoomMasterID = room.MasterID;
        cache.Config.Save();
      }
      RoomSelected?.Invoke(this, room);
    }

    void ViewModel_PositionSelected(object sender, FMApp.Common.ViewModels.RoomMobileAndMapPos position)
    {
      DispatchPositionSelected(position);
    }

    void DispatchPositionSelected(FMApp.Common.ViewModels.RoomMobileAndMapPos position)
    {
      PositionSelected?.Invoke(this, position);
    }

    void SearchTextChanged(object sender, TextChangedEventArgs args)
    {
      ViewModel.PerformSearch(args.NewTextValue);
    }

    void SearchButtonPressed(object sender, EventArgs e)
    {
      (sender as SearchBar)?.Unfocus();
    }

    private List<SegmentedControlOption> GetSegmentedControlOptions()
    {
      List<SegmentedControlOption> segmentedControlOptions = new List<SegmentedControlOption>();
      // Option IDs come from ViewMode names but are parsed as RoomListType in UpdateVisibility, so
      // both enums need matching Drawing and List names.
      segmentedControlOptions.Add(new SegmentedControlOption(FMApp.Common.ViewModels.ViewMode.Drawing.ToString()) { Text = L.T("Drawing") });
      segmentedControlOptions.Add(new SegmentedControlOption(FMApp.Common.ViewModels.ViewMode.List.ToString()) { Text = L.T("List") });
      return segmentedControlOptions;
    }

    void SetDrawing(int drawingMasterID)
    {
      // IDs of 0 or below are ignored, so the view keeps its current drawing.
      if (drawingMasterID <= 0)
        return;
      ViewModel.DrawingMasterID = drawingMasterID;

      // Doing this on the main thread avoids a race condition when switching drawings fast
      if (TileView == null)
      {
        Device.BeginInvokeOnMainThread(() =>
        {
          // A second SetDrawing call can be queued before the first creates the view. This check
          // makes sure only one TileView is built, and the later call simply returns.
          if (TileView != null)
            return;
          TileView = new FMApp.Common.Controls.RoomDrawingTileMapView();
          TileView.TileRenderInitialized += RequestARefresh;
          TileView.StatusChanged += StatusChanged;
          TileView.PreferredStatusBackgroundChanged += PreferredStatusBackgroundChanged;

          // The view model's selected room and a valid selected position carry over into the new
          // view before the first drawing loads.
          TileView.SelectedRoomMasterID = ViewModel.SelectedRoomMasterID;
          if (ViewModel.SelectedPosition.HasValue)
          {
            if (ViewModel.SelectedPosition.Value.IsValid())
              TileView.SelectedPosition = ViewModel.SelectedPosition;
          }

          TileView.SetDrawing(drawingMasterID, ViewModel.PositionSelectable);
          // The drawing is visible only while the view model's ShowStatusLabel is false.
          TileView.SetBinding(IsVisibleProperty, "ShowStatusLabel", BindingMode.OneWay, new NegateBooleanConverter());
          TileView.Tapped += TileView_Tapped;
          DrawingGrid.Children.Add(TileView, 0, 0);
          global::Common.Utilities.Utilities.LowerChild(DrawingGrid, TileView);
        });
      }
      else
      {
        Device.BeginInvokeOnMainThread(() =>
        {
          // When the existing view is reused, the selection is cleared before the new drawing is
          // set.
          TileView.SelectedPosition = null;
          TileView.SelectedRoomMasterID = null;
          TileView.SetDrawing(drawingMasterID, ViewModel.PositionSelectable);
        });
      }
    }

    void RequestARefresh(object sender, EventArgs e)
    {
      TileView.RequestRefresh();
    }

    void PreferredStatusBackgroundChanged(object sender, Color color)
    {
      ViewModel.PageStatusBackgroundColor = color;
    }

    void StatusChanged(object sender, EventArgs eventArgs)
    {
      // The status label shows when there is a title or the view is busy. A title also forces a
      // white page background, overriding the preferred color.
      var hasTitle = !String.IsNullOrEmpty(TileView?.StatusTitle);
      var isBusy = TileView?.IsBusy ?? false;
      ViewModel.StatusLabel = TileView?.StatusTitle;
      ViewModel.StatusDetail = TileView?.StatusDetail;
      ViewModel.DrawingIsBusy = isBusy;
      ViewModel.ShowRetryButton = TileView?.CanRetry ?? false;
      ViewModel.ShowStatusLabel = hasTitle || isBusy;
      if (hasTitle)
        ViewModel.PageStatusBackgroundColor = Color.White;
    }

    void TileView_Tapped(object sender, MR.Gestures.TapEventArgs e)
    {
      if (e.Cancelled)
        return;
      // The room under the tap center becomes the selected room. The view's position is copied
      // only when positions can be selected, and the redraw shows the new selection.
      var roomID = TileView.SelectedRoom(e.Center);
      ViewModel.SelectedRoomMasterID = roomID;
      if (ViewModel.PositionSelectable)
        ViewModel.SelectedPosition = TileView.SelectedPosition;
      TileView?.RequestRefresh();
    }
  }
}
