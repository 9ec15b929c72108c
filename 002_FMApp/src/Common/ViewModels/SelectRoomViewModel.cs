/*
 * View model for picking a room, or a point on a floor drawing, within one building, fed by the
 * shared RoomReportCache singleton. Setting Floor retargets the cache placement and reloads it; it
 * also picks the floor's first drawing, and a drawing change clears the chosen room and position.
 * Each cache change rebuilds the rows with an "All rooms" row first, scrolls once to the
 * preselected room and refreshes the status. The page reacts through the events rather than direct
 * calls. The constructor attaches the cache handlers, and DisposeViewModel or Dispose must detach
 * them.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Common.Caching;
using Common.Models;
using Common.Utilities;
using Common.Views;
using Common.ViewModels;
using FM.Common.Models;
using Common.Extensions;
using FM.Common.Caching;
using FM.Rooms.Caching;
using FMApp.Common.Views;
using Dalux.Shared.Geometry2D;
using FM.Common.Views;
using FM.Service;
using PlacementType = FM.Service.PlacementType;
using Xamarin.Forms;

namespace FMApp.Common.ViewModels
{
		public class SelectRoomViewModel : ViewModelSearchable<RoomItem>
		{
				public event EventHandler<int> ScrollToRow;
				public event EventHandler SelectFloorClicked;
				public event EventHandler<RoomMobile> RoomSelected;
				public event EventHandler AllRoomsSelected;
				public event EventHandler<RoomMobileAndMapPos> PositionSelected;
				public event EventHandler<int> DrawingSelected;
				public event EventHandler FloorContainsNoDrawings;

				private ICommand _SelectFloorCommand;
				public ICommand SelectFloorCommand
				{
						get => _SelectFloorCommand;
						private set
						{
								if (Equals(_SelectFloorCommand, value))
										return;

								_SelectFloorCommand = value;
								OnPropertyChanged(nameof(SelectFloorCommand));
						}
				}

				private ICommand _SelectRoomCommand;
				public ICommand SelectRoomCommand
				{
						get => _SelectRoomCommand;
						private set
						{
								if (Equals(_SelectRoomCommand, value))
										return;

								_SelectRoomCommand = value;
								OnPropertyChanged(nameof(SelectRoomCommand));
						}
				}

				private ICommand _SelectAllRoomsCommand;
				public ICommand SelectAllRoomsCommand
				{
						get => _SelectAllRoomsCommand;
						private set
						{
								if (Equals(_SelectAllRoomsCommand, value))
										return;

								_SelectAllRoomsCommand = value;
								OnPropertyChanged(nameof(SelectAllRoomsCommand));
						}
				}

				private ICommand _SelectPositionCommand;
				public ICommand SelectPositionCommand
				{
						get => _SelectPositionCommand;
						private set
						{
								if (Equals(_SelectPositionCommand, value))
										return;

								_SelectPositionCommand = value;
								OnPropertyChanged(nameof(SelectPositionCommand));
						}
				}

				private ICommand _RetryCommand;
				public ICommand RetryCommand
				{
						get => _RetryCommand;
						private set
						{
								if (Equals(_RetryCommand, value))
										return;

								_RetryCommand = value;
								OnPropertyChanged(nameof(RetryCommand));
						}
				}

				/// <summary>
				/// BuildingMasterID is assigned before Floor because the Floor setter uses it for
				/// the cache placement. The floor comes from the preselected room if the cache
				/// knows that room, else from the last used floor.
				/// </summary>
				public SelectRoomViewModel(int buildingMasterId, int selectedRoomMaster, Double2? mapPos, bool positionSelectable = false)
				{
						StatusLabel = L.T("No floor selected");
						ShowStatusLabel = true;
						PositionSelectable = positionSelectable;

						RefreshCommand = new Command(() =>
						{
								Update();
						});
						PullToRefreshCommand = new Command(PullToRefresh);
						SelectFloorCommand = new Command(() =>
						{
								SelectFloorClicked?.Invoke(this, EventArgs.Empty);
						});
						SelectRoomCommand = new Command(() =>
						{
								RoomSelected?.Invoke(this, SelectedRoom);
						});
						SelectAllRoomsCommand = new Command(() =>
						{
								AllRoomsSelected?.Invoke(this, null);
						});
						SelectPositionCommand = new Command(() =>
						{
								// Needs SelectedPosition to hold a value; FloorMasterID is -1 when
								// no floor is set.
								PositionSelected?.Invoke(this, new RoomMobileAndMapPos
								{
										RoomMobile = SelectedRoom,
										MapX = SelectedPosition.Value.X,
										MapY = SelectedPosition.Value.Y,
										DrawingMasterID = DrawingMasterID,
										FloorMasterID = Floor?.MasterID ?? -1
								});
						});
						RetryCommand = new Command(RetryHandler);
						OrderBy = SortType.Custom;

						BuildingMasterID = buildingMasterId;
						var selectedRoom = RoomReportCache.Instance.GetRoom(selectedRoomMaster);
						if (selectedRoom == null)
						{
								Floor = UserCache.Instance.FloorCache.GetFloor(UserCache.Instance.Config.LastUsedFloorMasterID);
						}
						else
						{
								Floor = UserCache.Instance.FloorCache.GetFloor(selectedRoom.FloorMasterId);
						}

						Cache.CacheChanged += CacheChanged;
						Cache.StatusChanged += CacheChanged;
						Cache.Failed += CacheFailed;
						// The placement uses the floor chosen just above (else the last used floor),
						// and Update(true) asks the cache to load from what it has stored.
						Cache.UpdatePlacement(buildingMasterId, Floor?.MasterID ?? UserCache.Instance.Config.LastUsedFloorMasterID);
						Cache.Update(true);
						SelectedRoomMasterID = selectedRoomMaster;
						// A zero vector counts as no position, just like null.
						SelectedPosition = mapPos != null && mapPos != new Double2(0, 0) ? mapPos : null;
				}

				private int _BuildingMasterID;
				public int BuildingMasterID
				{
						get => _BuildingMasterID;
						set
						{
								if (_BuildingMasterID == value)
										return;

								_BuildingMasterID = value;
								OnPropertyChanged(nameof(BuildingMasterID));
						}
				}

				private FloorInfo _Floor;
				/// <summary>
				/// Null or unchanged values are ignored. A floor without drawings is accepted only
				/// if its name equals the localized "All floors"; the cache is then placed on floor
				/// -1 and DrawingMasterID is left unchanged. Any other drawing-less floor is
				/// rejected: only FloorContainsNoDrawings is raised and the current floor stays.
				/// </summary>
				public FloorInfo Floor
				{
						get => _Floor;
						set
						{
								if (Equals(_Floor, value))
										return;

								if (value == null)
										return;
								
								if ((value.DrawingMasterIds == null || value.DrawingMasterIds.Count == 0))
								{
										if (value.Name == L.T("All floors"))
										{
												// An empty floor means that we have selected all floors.
												_Floor = value;
												OnPropertyChanged(nameof(DrawingMasterID));
												OnPropertyChanged(nameof(NoFloorSelected));
												OnPropertyChanged(nameof(Floor));
												Cache.UpdatePlacement(BuildingMasterID, -1);
												Cache.Update(true);
												OnPropertyChanged(nameof(FloorName));
												PageTitle = GetTitle();
										}
										else
										{
												FloorContainsNoDrawings?.Invoke(this, null);
										}
								}
								else
								{
										_Floor = value;
										OnPropertyChanged(nameof(DrawingMasterID));
										OnPropertyChanged(nameof(NoFloorSelected));
										OnPropertyChanged(nameof(Floor));
										// Through the DrawingMasterID setter, a new drawing clears
										// the selected room and position and raises
										// DrawingSelected.
										DrawingMasterID = value.DrawingMasterIds.First();
										Cache.UpdatePlacement(BuildingMasterID, value.MasterID);
										Cache.Update(true);
										OnPropertyChanged(nameof(FloorName));

										// Raised here as well, because the setter above returns
										// early when the first drawing equals the current ID, and
										// map mode still needs it.
										if (ViewMode == RoomListType.SelectMapPosition)
										{
												DrawingSelected?.Invoke(this, DrawingMasterID);
										}

										PageTitle = GetTitle();
								}
						}
				}

				private RoomReportCache Cache => RoomReportCache.Instance;

				/// <summary>
				/// With no floor the name falls back to "All floors".
				/// </summary>
				public string FloorName => Floor?.Name ?? L.T("All floors");


				private RoomListType _viewMode = RoomListType.SelectRoom;

				/// <summary>
				/// Entering map-position mode raises DrawingSelected so the drawing is loaded; the
				/// title is recomputed in every mode.
				/// </summary>
				public RoomListType ViewMode
				{
						get => _viewMode;
						set
						{
								if (_viewMode == value)
										return;
								_viewMode = value;
								OnPropertyChanged(nameof(ViewMode));

								if (ViewMode == RoomListType.SelectMapPosition)
								{
										DrawingSelected?.Invoke(this, DrawingMasterID);
								}

								PageTitle = GetTitle();
						}
				}




				private bool _ShowStatusLabel;
				public bool ShowStatusLabel
				{
						get => _ShowStatusLabel;
						set
						{
								if (_ShowStatusLabel == value)
										return;

								_ShowStatusLabel = value;
								OnPropertyChanged();
						}
				}

				private string _StatusLabel;
				public string StatusLabel
				{
						get => _StatusLabel;
						set
						{
								if (string.Equals(_StatusLabel, value))
										return;

								_StatusLabel = value;
								OnPropertyChanged();
						}
				}

				private string _StatusDetail;
				public string StatusDetail
				{
						get => _StatusDetail;
						set
						{
								if (string.Equals(_StatusDetail, value))
										return;

								_StatusDetail = value;
								OnPropertyChanged();
						}
				}

				private bool _ShowRetryButton;
				public bool ShowRetryButton
				{
						get => _ShowRetryButton;
						set
						{
								if (_ShowRetryButton == value)
										return;

								_ShowRetryButton = value;
								OnPropertyChanged();
						}
				}

				private Color _PageStatusBackgroundColor;
				public Color PageStatusBackgroundColor
				{
						get => _PageStatusBackgroundColor;
						set
						{
								if (_PageStatusBackgroundColor == value)
										return;

								_PageStatusBackgroundColor = value;
								OnPropertyChanged();
						}
				}

				private bool _TileIsReady;
				public bool TileIsReady
				{
						get => _TileIsReady;
						set
						{
								if (_TileIsReady == value)
										return;

								_TileIsReady = value;
								OnPropertyChanged();
						}
				}

				private int _DrawingMasterID;
				public int DrawingMasterID
				{
						get
						{
								// A stored ID of zero or less falls back to the floor's first
								// drawing, or 0 with no floor. For example, stored 0 and floor
								// drawings [12, 15] give 12.
								return _DrawingMasterID > 0 ? _DrawingMasterID : Floor?.DrawingMasterIds?.FirstOrDefault() ?? 0;
						}
						set
						{
								if (_DrawingMasterID == value)
										return;

								// A room or point picked on one drawing means nothing on another,
								// so both are cleared before the switch.
								SelectedPosition = null;
								SelectedRoomMasterID = null;

								_DrawingMasterID = value;
								OnPropertyChanged(nameof(DrawingMasterID));
								DrawingSelected?.Invoke(this, value);
						}
				} 


				private int? selectedRoomMaster;
				public int? SelectedRoomMasterID
				{
						get => selectedRoomMaster;
						set
						{
								// Besides its own property, this notifies every value derived from
								// the selected room.
								if (SelectedRoomMasterID.Equals(value))
										return;

								selectedRoomMaster = value;
								OnPropertyChanged(nameof(SelectedRoomMasterID));
								UpdateUI();

								OnPropertyChanged(nameof(SelectedRoom));
								OnPropertyChanged(nameof(SelectedRoomName));
								OnPropertyChanged(nameof(SelectedRoomDetail));
								OnPropertyChanged(nameof(HasSelectedRoom));
								OnPropertyChanged(nameof(IsOutside));
								OnPropertyChanged(nameof(IsRoomSelected));
						}
				}

				private Double2? _SelectedPosition = null;

				public Double2? SelectedPosition
				{
						get => _SelectedPosition;
						set
						{
								if (_SelectedPosition.Equals(value))
										return;

								_SelectedPosition = value;
								OnPropertyChanged(nameof(HasSelectedPosition));
								OnPropertyChanged(nameof(IsOutside));
								OnPropertyChanged(nameof(IsRoomSelected));
								OnPropertyChanged(nameof(SelectedPosition));
								UpdateUI();
						}
				}

				/// <summary>
				/// A null ID is looked up as 0.
				/// </summary>
				private RoomMobile SelectedRoom => Cache.GetRoom(SelectedRoomMasterID ?? 0);

				/// <summary>
				/// A lifted comparison with null is false, so the first test alone already rejects
				/// null.
				/// </summary>
				public bool HasSelectedRoom => SelectedRoomMasterID > 0 && SelectedRoomMasterID != null;

				public bool HasSelectedPosition => SelectedPosition != null && SelectedPosition.Value.IsValid();

				/// <summary>
				/// True when a point is picked that lies in no room.
				/// </summary>
				public bool IsOutside => HasSelectedPosition && !HasSelectedRoom;

				/// <summary>
				/// When positions are selectable, a position is required too. For example,
				/// PositionSelectable true, room 7 and no position gives false.
				/// </summary>
				public bool IsRoomSelected => (!PositionSelectable || HasSelectedPosition) && HasSelectedRoom;

				public string SelectedRoomName => !String.IsNullOrEmpty(SelectedRoom?.Name) ? SelectedRoom?.Name : L.T("Unnamed room");

				public string SelectedRoomDetail => SelectedRoom?.CategoryText;


				private bool _DrawingIsBusy;
				public bool DrawingIsBusy
				{
						get => _DrawingIsBusy;
						set
						{
								if (_DrawingIsBusy == value)
										return;

								_DrawingIsBusy = value;
								OnPropertyChanged(nameof(DrawingIsBusy));
						}
				}

				/// <summary>
				/// A null floor, or one with floor number -1000, counts as no floor.
				/// </summary>
				public bool NoFloorSelected => Floor == null || Floor.FloorNumber == -1000;

				private bool _PositionSelectable = false;
				public bool PositionSelectable
				{
						get => _PositionSelectable;
						set
						{
								if (_PositionSelectable == value)
										return;

								_PositionSelectable = value;
								OnPropertyChanged(nameof(IsRoomSelected));
								OnPropertyChanged(nameof(PositionSelectable));
						}
				}

				private string GetTitle()
				{
						// In map mode without a floor, the title asks the user to pick one.
						if (ViewMode == RoomListType.SelectMapPosition && NoFloorSelected)
						{
								return L.T("Select floor");
						}

						return FloorName;
				}

				private void PullToRefresh()
				{
						IsPullingToRefresh = true;
						Update();
				}

				public override void DisposeViewModel()
				{
						Cache.CacheChanged -= CacheChanged;
						Cache.Failed -= CacheFailed;
						Cache.StatusChanged -= CacheChanged;
				}

				private bool HasScrolledToRow = false;

				private void CacheChanged(object sender, object e)
				{
						// Each room is checked when its MasterID equals the selected room ID.
						var items = new ObservableCollection<RoomItem>(Cache.CurrentRooms.Select(x => RoomItem.From(x, SelectedRoomMasterID == x.MasterID)));

						if (items.Any())
						{
								// Added only when there are rooms. Since null <= 0 is false, this
								// row is checked only for an explicit ID of zero or less, not when
								// nothing is selected.
								items.Insert(0, new RoomItem { BuildingMasterId = BuildingMasterID, Checked = SelectedRoomMasterID <= 0, Name = L.T("All rooms") });
								ShowStatusLabel = false;
						}

						Items = items;

						UpdateBusy();
						// Scrolls at most once in this view model's life, using the row index in
						// the searched list.
						if ((SelectedRoomMasterID > 0) && !HasScrolledToRow)
						{
								for (int i = 0; i < ((ObservableCollection<RoomItem>)SearchedItems).Count; i++)
								{
										if (((ObservableCollection<RoomItem>)SearchedItems)[i].MasterID == SelectedRoomMasterID)
										{
												HasScrolledToRow = true;
												ScrollToRow?.Invoke(this, i);
												break;
										}
								}
						}

						UpdateUI();
				}

				private void CacheFailed(object sender, EventArgs eventArgs)
				{
						UpdateBusy();
				}

				public void Update(bool loadFromCache = false)
				{
						// A second request while the cache is updating is dropped.
						if (Cache.Updating)
								return;

						System.Threading.Tasks.Task.Run(() =>
						{
								try
								{
										// Exceptions from the cache update are caught here and
										// only refresh the status; faults that still escape the
										// task go to DaluxUtil.ReportError.
										Cache.Update(loadFromCache);
								}
								catch
								{
										UpdateBusy();
								}

						}).ContinueWith(DaluxUtil.ReportError, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);

						// Runs straight away, without waiting for the background update, so the
						// status shows the update in progress.
						UpdateBusy();
				}

				private void UpdateBusy()
				{
						// Empty data is flagged only in room-list mode; null CurrentRooms gives
						// null == false, which is false.
						NoData = Cache.CurrentRooms?.Any() == false && ViewMode == RoomListType.SelectRoom;

						UpdateNoData(Cache, skipCode: true,
								messageIfNoRows: L.T("No rooms"),
								messageDuringInitialOfflineUpdate: "");
				}

				private void RetryHandler()
				{
						// Retrying reloads the drawing in map mode or the room list in list mode;
						// any other mode throws.
						switch (ViewMode)
						{
								case RoomListType.SelectMapPosition:
										DrawingSelected?.Invoke(this, DrawingMasterID);
										break;
								case RoomListType.SelectRoom:
										Update();
										break;
								default:
										throw new ArgumentOutOfRangeException();
						}
				}

				protected override bool IncludeItem(string searchString, RoomItem item)
				{
						// A room matches if the search words are found across its name, category
						// and floor text.
						return DaluxUtil.ContainsWords(searchString, new string[] { item.Name, item.CategoryText, item.FloorText });
				}

				protected override string GetOrderByString(RoomItem item)
				{
						// The "All rooms" row is built without a MasterID, so it is 0 and sorts
						// first under an empty key.
						if(item?.MasterID == 0)
								return "";
						return item?.Name ?? "";
				}

				/// <summary>
				/// Raises change notices for every selection-derived property so bindings refresh
				/// after the room or position changes.
				/// </summary>
				private void UpdateUI()
				{
						OnPropertyChanged(nameof(SelectedPosition));
						OnPropertyChanged(nameof(IsRoomSelected));
						OnPropertyChanged(nameof(IsOutside));
						OnPropertyChanged(nameof(HasSelectedPosition));
						OnPropertyChanged(nameof(HasSelectedRoom));

						OnPropertyChanged(nameof(SelectedRoomName));
						OnPropertyChanged(nameof(SelectedRoomDetail));
				}

				/// <summary>
				/// Release garbage
				/// </summary>
				public void Dispose()
				{
						// Detaches the same three cache handlers as DisposeViewModel.
						if (Cache != null)
						{
								Cache.CacheChanged -= CacheChanged;
								Cache.Failed -= CacheFailed;
								Cache.StatusChanged -= CacheChanged;
						}
				}
		}
}
