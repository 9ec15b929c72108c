/*
 * Builds and drives the form for creating or editing a work order, with a view model that holds
 * every value and raises events back to this page. The constructor wires those events, then builds
 * form sections for title, placement, allocation, deadline, economy, classification and layer
 * fields. Tapping a navigation row pushes a picker page, and each picker's result handler
 * unsubscribes itself, writes to the view model, pops the picker and sometimes rebuilds one
 * section. Placement and allocation sections are found again by UID and reinserted at a fixed
 * index, which depends on whether a Status section was inserted at index 1 for new work orders.
 */
using FM.Common.ViewModels;
using FM.Service;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FM;
using FM.Common.Caching;
using Common.Controls.Form;
using FM.Common.Views;
using Common.Extensions;
using Common.Controls;
using Common.ViewModels;
using Common.Views;
using Common.Utilities;
using Common.DependencyServices;
using FM.Common;
using FM.Common.Models;
using FM.PreventiveMaintenance.Caching;
using FM.PreventiveMaintenance.Utilities;
using Common.Controls.Form.Entries;
using FMApp.Common;
using FMApp.Common.ViewModels;
using FMApp.Common.Views;
using FMApp.PreventiveMaintenance.ViewModels;
using Calbedex.Shared.Geometry2D;
using FM.PreventiveMaintenance;
using Plugin.Connectivity;

namespace FMApp.PreventiveMaintenance.Views
{
	public partial class EditWorkOrderPage : ContentPage
	{
		/// <summary>
		/// Shared by all handlers; every form entry binds to it, and picker results are written
		/// back through its properties.
		/// </summary>
		private EditWorkOrderViewModel ViewModel;

		NavigateFormEntry accountField;
		/// <summary>
		/// Set on the first send and never reset, so the page completes at most once per instance.
		/// </summary>
		bool sendClickedOnce = false;
		/// <summary>
		/// Kept so that RepetitionSelected can show or hide the deadline when a repeating plan is
		/// chosen or cleared.
		/// </summary>
		DateFormEntry deadline;
		FormSection economySection;
		public event EventHandler OnCompleted;

		/// <summary>
		/// A ticket is first converted to a work order, and the page opens with the
		/// NEW_WORK_ORDER_FROM_TICKET action.
		/// </summary>
		public EditWorkOrderPage(TicketMobile ticket) : this(RpcUtilities.ToWorkOrder(ticket), WorkOrderMobileAction.NEW_WORK_ORDER_FROM_TICKET) { }

		/// <summary>
		/// Without an explicit action the page opens with REQUEST.
		/// </summary>
		public EditWorkOrderPage(WorkOrderMobile workOrder, WorkOrderMobileAction action = WorkOrderMobileAction.REQUEST) : this(new EditWorkOrderViewModel(workOrder, action)) { }

		/// <summary>
		/// UIDs let the rebuild methods find a section again in EditView.Items and replace it.
		/// </summary>
		string economySectionUID = "economyUID";
		string accountFieldUID = "accountUID";
		string costFieldUID = "accountUID";
		string PlacementUID = "placementSectionUID";
		string AssignmentUID = "assignmentSectionUID";

		/// <summary>
		/// View-model events are subscribed before InitializeComponent, and the UI is built only
		/// after it, because SetupUI uses the XAML elements EditView and SendButton.
		/// </summary>
		public EditWorkOrderPage(EditWorkOrderViewModel viewModel)
		{
			ViewModel = viewModel;
			this.SetViewModel(ViewModel);
			BindingContext = ViewModel;
			// The view model triggers Send_Clicked when its send completes, which closes the page.
			ViewModel.SendHandler += Send_Clicked;

			ViewModel.MissingFieldsHandler += ViewModel_MissingFieldsHandler;
			ViewModel.ShowOrderNowPopup += ViewModel_ShowOrderNowPopup;
			ViewModel.DisplayErrorHandler += ViewModel_DisplayErrorHandler;

			InitializeComponent();

			// Clean the photos from file system at init
			Task.Factory.StartNew(() => DependencyService.Get<IAppUtils>().CleanUpPhotoFiles());

			SetupUI();

			// Set last, so the view model can tell that the form now exists.
			ViewModel.HasViewInitialized = true;
		}
		
		/// <summary>
		/// Fills the form and adjusts the toolbar; on iOS the send icon is cleared and a left-side
		/// Cancel item is added that closes the modal page without raising OnCompleted.
		/// </summary>
		void SetupUI()
		{
			EditView.Items = GetFormItems();

			NavigationPage.SetBackButtonTitle(this, L.T("Back"));

			if (Device.RuntimePlatform == Device.iOS)
			{
				SendButton.Icon = null;

				var cancelItem = new ToolbarItem
				{
					Text = L.T("Cancel"),
					Order = ToolbarItemOrder.Primary,
					Command = new Command(x => Navigation.PopModalAsyncFixed())
				};

				cancelItem.SetIsLeftBarButton(true);

				ToolbarItems.Add(cancelItem);
			}
		}

		/// <summary>
		/// Builds sections in display order: general, placement, allocation, deadline, economy,
		/// classification, then layer fields. For a work order whose MasterID is 0, a Status
		/// section is inserted at index 1, pushing placement to index 2 and allocation to index 3,
		/// which is the index rule used by UpdatePlacementFields and UpdateAssignmentFields.
		/// </summary>
		List<FormSection> GetFormItems()
		{
			var sections = new List<FormSection>()
			{
				new FormSection
				{
					Children = new List<FormEntry>
					{
						new TextFormEntry(ViewModel, nameof(EditWorkOrderViewModel.Name))
						{
							Label = L.T("Work order title"),
							IsTitle = true
						},
						new TextMultiLineFormEntry(ViewModel, nameof(ViewModel.Description), "")
						{
							Label = L.T("Description"),
							MinimumLines = 1
						},
						new PhotoFormEntry(this, ViewModel, nameof(EditWorkOrderViewModel.Photos))
					}
				},
				GetPlacementSection(),
				GetAssignmentSection(),
				new FormSection{
					Title = L.T("Deadline"),
					Children = new List<FormEntry>
					{
						(deadline = new DateFormEntry(ViewModel, nameof(ViewModel.EndDate))
						{
							Label = L.T("Deadline"),
							IsRequired = true
						}),
						new IntegerFormEntry(ViewModel, nameof(ViewModel.Duration))
						{
							Label = L.T("Duration")
						}
					},
				}
			};

			// The Repetition row is appended to the Deadline section only for work orders without
			// a MasterID above 0 and with no related help desk IDs.
			if (ViewModel.WorkOrder.MasterID <= 0 && ViewModel.WorkOrder.RelatedHelpDeskMasterIDs == null)
			{
				sections.Last().Children.Add(
				new NavigateFormEntry(ViewModel, nameof(ViewModel.PreventivePlanText))
				{
					Label = L.T("Repetition"),
					Orientation = NavigateFormEntry.CellOrientation.Horizontal,
					Clicked = Repetition_Tapped
				});
			}

			economySection = GetEconomySection();
			sections.Add(economySection);
			sections.Add(new FormSection
			{
				Children = new List<FormEntry>
					{
						new EnumFormEntry(ViewModel, nameof(ViewModel.Priority), typeof(WorkOrderPriorityEnum))
						{
							Label = L.T("Priority")
						},
						new EnumFormEntry(ViewModel, nameof(ViewModel.WorkOrderType), typeof(WorkOrderTypeEnum))
						{
							Label = L.T("Work order type")
						},
						new BoolFormEntry(ViewModel, nameof(ViewModel.IsRegulatory))
						{
							Label = L.T("Regulatory")
						},
						new BoolFormEntry(ViewModel, nameof(ViewModel.IsWarrantyBased))
						{
							Label = L.T("Warranty maintaining")
						}
					}
			});

			// MasterID 0 is taken as a new work order; a null work order makes the comparison
			// false, so no Status section is added.
			if (ViewModel.WorkOrder?.MasterID == 0)
			{
				sections.Insert(1,
					new FormSection
					{
						Title = L.T("Status"),
						Children = new List<FormEntry>
						{
							new NavigateFormEntry(ViewModel, nameof(ViewModel.StatusName))
							{
								Label = L.T("Status"),
								Orientation = NavigateFormEntry.CellOrientation.Horizontal,
								Clicked = Status_Tapped
							}
						}
					});
			}

			// Layer fields go last, built by a helper from the work order's layer data and the
			// view model's layer field list.
			if (ViewModel.WorkOrder != null)
			{
				LayerFieldFormViewHelper helper = new LayerFieldFormViewHelper(ViewModel.WorkOrder.WorkOrderLayerData, Navigation);

				sections.Add(helper.GetFormSection(ViewModel.LayerFields));
			}

			return sections;
		}

		/// <summary>
		/// Always contains the expected cost entry; the Account and Project rows are added only
		/// when invoices are enabled in the user settings and the organisation cache holds at least
		/// one account or project respectively.
		/// </summary>
		FormSection GetEconomySection()
		{
			FormSection res = new FormSection
			{
				Title = L.T("Economy"),
				UID = economySectionUID,
				Children = new List<FormEntry>
				{
					new FloatFormEntry(ViewModel, nameof(ViewModel.ExpectedCost))
					{
						UID = costFieldUID,
						Label = L.T("Expected cost"),
						SelectAllOnFocus = true
					}
				}
			};

			if (UserCache.Instance.Settings.IncludeInvoices)
			{
				if (UserCache.Instance.OrganisationCache.Accounts?.Count > 0)
				{
					// IsRequired takes the view model's value at the moment the section is built.
					res.Children.Add(
						new NavigateFormEntry(ViewModel, nameof(ViewModel.AccountName), null, "IsAccountRequired")
						{
							Label = L.T("Account"),
							Orientation = NavigateFormEntry.CellOrientation.Horizontal,
							Clicked = Account_Tapped,
							IsRequired = ViewModel.IsAccountRequired
						});
				}

				if (UserCache.Instance.OrganisationCache.Projects?.Count > 0)
				{
					res.Children.Add(
						new NavigateFormEntry(ViewModel, nameof(ViewModel.ProjectName), null, "IsProjectRequired")
						{
							Label = L.T("Project"),
							Orientation = NavigateFormEntry.CellOrientation.Horizontal,
							Clicked = Project_Tapped,
							IsRequired = ViewModel.IsProjectRequired
						});
				}
			}
			return res;
		}

		/// <summary>
		/// Opens the repetition picker on the work order's own plan object, first creating a
		/// default plan starting today with interval 1 and no end date if none exists.
		/// </summary>
		private async void Repetition_Tapped()
		{
			if (ViewModel.WorkOrder.PreventivePlanMobile == null)
			{
				ViewModel.WorkOrder.PreventivePlanMobile = new PreventivePlanMobile
				{
					StartDateUTC = DateTime.Today,
					EndDateUTC = null,
					Interval = 1,
					Weekdays = "1"
				};
			}
			// The plan's duration follows the form's duration field, or 1 when that field is
			// empty.
			ViewModel.WorkOrder.PreventivePlanMobile.Duration = ViewModel.Duration.HasValue ? ViewModel.Duration.Value : 1;
			var page = new SelectRepetitionPage(ViewModel.WorkOrder.PreventivePlanMobile);
			page.RepetitionSelected += RepetitionSelected;
			page.RepetitionTextChangedHandler += RepetitionTextChanged;
			await Navigation.PushAsyncFixed(page);
		}

		/// <summary>
		/// Rebuilds the placement section after the building, lot or map position changes, removing
		/// the old one by UID and inserting the new one right after the first section, or after the
		/// Status section when it exists.
		/// </summary>
		private void UpdatePlacementFields()
		{
			var allSections = new List<FormSection>(EditView.Items);
			var placementSection = GetPlacementSection();
			var oldPlacementSection = allSections.FirstOrDefault(x => x.UID == placementSection.UID);
			if (oldPlacementSection != null)
			{
				allSections.Remove(oldPlacementSection);
			}

			var placementSectionIndex = ViewModel.WorkOrder?.MasterID == 0 ? 2 : 1;
			allSections.Insert(placementSectionIndex, placementSection); // 1 = Right after description section
			EditView.UpdateItems(allSections);
		}

		/// <summary>
		/// Chooses the placement rows from the current selection. Example: no building but a
		/// building part with ID above 0 gives a read-only Building part row plus both place
		/// options; no building, no map position and no lot gives only the two place options; a map
		/// position or lot without a building gives a GPS row plus Place on building; otherwise the
		/// Building, Room and Building part rows plus Place on map.
		/// </summary>
		private FormSection GetPlacementSection()
		{
			// Both place entries bind to an empty property name and act only as buttons that open
			// the building or map picker.
			var placeOnBuildingEntry = new NavigateFormEntry(ViewModel, "")
			{
				Label = Language.Translate("Place on building"),
				CellAccessory = AccessoryType.DisclosureIndicator,
				Clicked = () => Building_Tapped(),
				Image = Device.RuntimePlatform == Device.iOS ? "Add.png" : "Plus.png",
				ImageTintColor = CalbedexUtil.CalbedexGreenColor,
				LabelColor = CalbedexUtil.CalbedexGreenColor
			};

			var placeOnMapEntry = new NavigateFormEntry(ViewModel, "")
			{
				Label = Language.Translate("Place on map"),
				CellAccessory = AccessoryType.DisclosureIndicator,
				Clicked = () => Map_Tapped(),
				Image = Device.RuntimePlatform == Device.iOS ? "Add.png" : "Plus.png",
				ImageTintColor = CalbedexUtil.CalbedexGreenColor,
				LabelColor = CalbedexUtil.CalbedexGreenColor
			};

			// A building part without a building cannot be changed here; its row only shows an
			// explanatory alert.
			if (ViewModel.WorkOrder.RelatedBuildingMasterID <= 0 && ViewModel.WorkOrder.RelatedBuildingPartMasterID > 0)
			{
				return new FormSection
				{
					Title = Language.Translate("Placement"),
					UID = PlacementUID,
					Children = new List<FormEntry>
					{
						new NavigateFormEntry(ViewModel, nameof(EditWorkOrderViewModel.AssetName), nameof(EditWorkOrderViewModel.ShowAsset))
						{
							Label = L.T("Building part"),
							Orientation = NavigateFormEntry.CellOrientation.Horizontal,
							Clicked = () => AssetWithoutPlacement_Tapped()
						},
						placeOnBuildingEntry,
						placeOnMapEntry
					}
				};
			}
			else if (ViewModel.WorkOrder.RelatedBuildingMasterID <= 0)
			{
				if (!ViewModel.MapPosition.HasValue && ViewModel.WorkOrder.RelatedLotMasterID <= 0)
				{
					return new FormSection
					{
						Title = Language.Translate("Placement"),
						UID = PlacementUID,
						Children = new List<FormEntry>
						{
							placeOnBuildingEntry,
							placeOnMapEntry
						}
					};
				}
			}
			// Reached when a building is related, or when there is no building but a map position
			// or lot exists on the view model or work order.
			if (ViewModel.MapPosition.HasValue || ViewModel.Lot != null)
			{
				// Position is selected.
				if (ViewModel.Building == null)
				{

					return new FormSection
					{
						Title = Language.Translate("Placement"),
						UID = PlacementUID,
						Children = new List<FormEntry>
						{
							new NavigateFormEntry(ViewModel, nameof(ViewModel.LotName))
							{
								Label = Language.Translate("GPS"),
								Orientation = NavigateFormEntry.CellOrientation.Horizontal,
								Clicked = () => Map_Tapped()
							},
							placeOnBuildingEntry
						}
					};
				}
			}

			return new FormSection
			{
				Title = Language.Translate("Placement"),
				UID = PlacementUID,
				Children = new List<FormEntry>
				{
					new NavigateFormEntry(ViewModel, nameof(ViewModel.BuildingName))
					{
						Label = Language.Translate("Building"),
						Orientation = NavigateFormEntry.CellOrientation.Horizontal,
						Clicked = Building_Tapped
					},
					new NavigateFormEntry(ViewModel, nameof(ViewModel.RoomName), nameof(ViewModel.ShowRoom))
					{
						Label = Language.Translate("Room"),
						Orientation = NavigateFormEntry.CellOrientation.Horizontal,
						Clicked = Room_Tapped
					},
					new NavigateFormEntry(ViewModel, nameof(EditWorkOrderViewModel.AssetName), nameof(EditWorkOrderViewModel.ShowAsset))
					{
						Label = L.T("Building part"),
						Orientation = NavigateFormEntry.CellOrientation.Horizontal,
						Clicked = Asset_Tapped
					},
					placeOnMapEntry
}
			};
		}

		private void AssetWithoutPlacement_Tapped()
		{
			DisplayAlert(L.T("Can not be changed"),
					L.T("The asset has no placement, please select a building to change asset."),
					L.T("OK"));
		}

		/// <summary>
		/// Allocation always has Section, Responsible, Service agreement and External responsible
		/// rows; the Contact row is added only when an external executor is set.
		/// </summary>
		private FormSection GetAssignmentSection()
		{
			FormSection res = new FormSection{
				Title = L.T("Allocation"),
				UID = AssignmentUID,
				Children = new List<FormEntry>
				{
					new NavigateFormEntry(ViewModel, nameof(ViewModel.SectionName))
						{
							Label = L.T("Section"),
							Orientation = NavigateFormEntry.CellOrientation.Horizontal,
							Clicked = Section_Tapped
						},
					new NavigateFormEntry(ViewModel, nameof(ViewModel.SectionUserName))
						{
							Label = L.T("Responsible"),
							Orientation = NavigateFormEntry.CellOrientation.Horizontal,
							Clicked = SectionUser_Tapped
						},
					new NavigateFormEntry(ViewModel, nameof(ViewModel.ServiceAgreementName))
						{
							Label = L.T("Service agreement"),
							Orientation = NavigateFormEntry.CellOrientation.Horizontal,
							ShowOptionalText = true,
							Clicked = ServiceAgreement_Tapped
						},
					new NavigateFormEntry(ViewModel, nameof(ViewModel.ExternalExecutorName))
						{
							Label = L.T("External responsible"),
							Orientation = NavigateFormEntry.CellOrientation.Horizontal,
							ShowOptionalText = true,
							Clicked = ExternalExecutor_Tapped
						}
				}
			};

			if (ViewModel.ExternalExecutor != null)
			{
				res.Children.Add(
					new NavigateFormEntry(ViewModel, nameof(ViewModel.ContactName))
						{
							Label = L.T("Contact"),
							Orientation = NavigateFormEntry.CellOrientation.Horizontal,
							ShowOptionalText = true,
							Clicked = Contact_Tapped
						});
			}
			return res;
		}

		/// <summary>
		/// Like UpdatePlacementFields but for allocation: index 3 when the Status section exists,
		/// otherwise 2. Called after the responsible user or external executor changes, so the
		/// Contact row appears or disappears.
		/// </summary>
		private void UpdateAssignmentFields()
		{
			var allSections = new List<FormSection>(EditView.Items);
			var assignmentSection = GetAssignmentSection();
			var oldAssignmentSection = allSections.FirstOrDefault(x => x.UID == assignmentSection.UID);
			if (oldAssignmentSection != null)
			{
				allSections.Remove(oldAssignmentSection);
			}
			
			var assignmentSectionIndex = ViewModel.WorkOrder?.MasterID == 0 ? 3 : 2;
			allSections.Insert(assignmentSectionIndex, assignmentSection);
			EditView.UpdateItems(allSections);
		}

		/// <summary>
		/// Keeps the Repetition row's text in sync while the user edits in the repetition page.
		/// </summary>
		void RepetitionTextChanged(object sender, string e)
		{
			ViewModel.PreventivePlanText = e;
		}

		/// <summary>
		/// Choosing Never clears the plan and shows the deadline again; any other interval stores
		/// the plan and hides the deadline, since a repeating plan replaces a single deadline.
		/// </summary>
		private void RepetitionSelected(object sender, PreventivePlanMobile preventivePlanMobile)
		{
			((SelectRepetitionPage)sender).RepetitionSelected -= RepetitionSelected;
			if (preventivePlanMobile.IntervalType == PlanIntervalMobileTypeEnum.Never)
			{
				deadline.Visible = true;
				ViewModel.PreventivePlanMobile = null;
				ViewModel.PreventivePlanText = L.T("Never");
			}
			else
			{
				deadline.Visible = false;
				ViewModel.PreventivePlanMobile = preventivePlanMobile;
			}

			Navigation.PopAsyncFixed();
		}

		/// <summary>
		/// Raises OnCompleted and closes the modal page.
		/// </summary>
		void Send_Clicked(object sender, EventArgs e)
		{
			// Sometimes this click-event is called twice by desktop-devices
			// Using local variable to only handle click-event once.
			if (sendClickedOnce)
			{
				return;
			}

			sendClickedOnce = true;

			OnCompleted?.Invoke(this, null);
			Navigation.PopModalAsyncFixed();
		}

		/// <summary>
		/// Example: missing fields Deadline and Account produce the required-fields text, a colon,
		/// a blank line, then Deadline, Account.
		/// </summary>
		private void ViewModel_MissingFieldsHandler(object sender, List<string> missingFields)
		{
			string message = L.T("The following fields are required") + ":\n\n" + string.Join(", ", missingFields);
			DisplayAlert(L.T("Missing fields"), message, L.T("OK"));
		}

		/// <summary>
		/// Expects the first item as the alert title and the second as the message.
		/// </summary>
		private void ViewModel_DisplayErrorHandler(object sender, List<string> texts)
		{
			DisplayAlert(texts[0], texts[1], L.T("OK"));
		}

		/// <summary>
		/// Asks whether to order; on Order the view model's action becomes SAVE_AND_ORDER and it
		/// sends with SAVE_AND_ORDER, otherwise it sends with SAVE and the action is left as it
		/// was.
		/// </summary>
		private async void ViewModel_ShowOrderNowPopup(object sender, EventArgs e)
		{
			bool result = await DisplayAlert(
				L.T("Should order work order? (title)"), L.T("Should order work order? (text)"),
				L.T("Order"), L.T("Do not order"));
			if (result)
			{
				ViewModel.Action = WorkOrderMobileAction.SAVE_AND_ORDER;
			}
			ViewModel.Send(result ? WorkOrderActionEnum.SAVE_AND_ORDER : WorkOrderActionEnum.SAVE);
		}

		/// <summary>
		/// Opens the building picker with the current building preselected, or 0 when none is set.
		/// </summary>
		private async void Building_Tapped()
		{
			int selectedMasterID = ViewModel.Building?.MasterID ?? 0;
			SelectLocationPage p = new SelectLocationPage(new SelectLocationPageSettings(SelectLocationType.SelectBuilding, LocationContext.WorkOrder), selectedMasterID);
			p.SelectionFinishedHandler += BuildingSelected;
			await Navigation.PushAsyncFixed(p);
		}

		/// <summary>
		/// Choosing a building clears the lot and map position, since a work order is placed either
		/// on a building or on the map.
		/// </summary>
		void BuildingSelected(object sender, SelectedLocation location)
		{
			((SelectLocationPage)sender).SelectionFinishedHandler -= BuildingSelected;
			ViewModel.Lot = null;
			ViewModel.MapPosition = null;
			ViewModel.Building = location.SelectedBuilding;
			Navigation.PopAsyncFixed();
			// Rebuilt after the pop is started so the section switches to the Building, Room and
			// Building part rows.
			UpdatePlacementFields();
		}

		/// <summary>
		/// When a map position or lot already exists, the picker opens on it and is given the
		/// inverse of the work order's IsEditable flag; otherwise it opens with only the lot ID,
		/// which is 0 when there is no lot.
		/// </summary>
		private async void Map_Tapped()
		{
			var settings = new SelectLocationPageSettings(SelectLocationType.SelectLot, LocationContext.WorkOrder);
			var lotID = ViewModel.Lot?.MasterID ?? 0;
			SelectLocationPage p;
			if (ViewModel.MapPosition.HasValue)
			{
				p = new SelectLocationPage(settings, lotID, ViewModel.MapPosition.Value, false, !ViewModel.WorkOrder.IsEditable);
			}
			else if (ViewModel.Lot != null)
			{
				p = new SelectLocationPage(settings, lotID, null, false, !ViewModel.WorkOrder.IsEditable);
			}
			else
			{
				p = new SelectLocationPage(settings, lotID);
			}
			p.SelectionFinishedHandler += PositionSelected;
			await Navigation.PushAsyncFixed(p);
		}

		/// <summary>
		/// Mirror of BuildingSelected: a map selection sets lot and position and clears the
		/// building before the placement section is rebuilt.
		/// </summary>
		private void PositionSelected(object sender, SelectedLocation location)
		{
			((SelectLocationPage)sender).SelectionFinishedHandler -= PositionSelected;
			ViewModel.Lot = location.SelectedLot;
			ViewModel.MapPosition = location.SelectedPosition;
			ViewModel.Building = null;
			Navigation.PopAsyncFixed();
			UpdatePlacementFields();
		}

		/// <summary>
		/// Room selection needs placement access to the building; the picker starts from the
		/// current building, room and the work order's stored map coordinates.
		/// </summary>
		private async void Room_Tapped()
		{
			if (ViewModel.HasPlacementAccess)
			{
				SelectRoomPage p = new SelectRoomPage(ViewModel.Building?.MasterID ?? 0, ViewModel.Room?.MasterID ?? 0,
					new Double2(ViewModel.WorkOrder.MapX, ViewModel.WorkOrder.MapY), true);
				p.RoomSelected += RoomSelected;
				p.PositionSelected += DrawingPositionSelected;
				await Navigation.PushAsyncFixed(p);
			}
			else
			{
				await DisplayAlert(L.T("No access"), 
					L.T("You do not have access to the selected building, and must change it in order to change the related room."), 
					L.T("OK"));
			}
		}

		/// <summary>
		/// Both picker events are removed, because the picker can end with either a room or a
		/// drawing position. A plain room choice clears any drawing position and takes the first
		/// drawing of the room's floor; if the floor is not cached or has no drawings,
		/// DrawingMasterID keeps its previous value.
		/// </summary>
		private void RoomSelected(object sender, RoomMobile room)
		{
			((SelectRoomPage)sender).RoomSelected -= RoomSelected;
			((SelectRoomPage)sender).PositionSelected -= DrawingPositionSelected;
			ViewModel.Room = room;
			ViewModel.DrawingPosition = null;
			ViewModel.FloorMasterID = room.FloorMasterId;
			if (room.FloorMasterId > 0)
			{
				var floor = UserCache.Instance.FloorCache.GetFloor(room.FloorMasterId);
				if (floor != null && floor.DrawingMasterIds.Count > 0)
				{
					ViewModel.DrawingMasterID = floor.DrawingMasterIds.FirstOrDefault();
				}
			}
			else
			{
				// A room without a floor (FloorMasterId 0 or less) resets the drawing to 0.
				ViewModel.DrawingMasterID = 0;
			}
			Navigation.PopAsyncFixed();
		}

		/// <summary>
		/// A point picked on a drawing sets room, position, drawing and floor together; the pop is
		/// posted to the main thread.
		/// </summary>
		private void DrawingPositionSelected(object sender, RoomMobileAndMapPos pos)
		{
			((SelectRoomPage)sender).RoomSelected -= RoomSelected;
			((SelectRoomPage)sender).PositionSelected -= DrawingPositionSelected;
			ViewModel.Room = pos.RoomMobile;
			ViewModel.DrawingPosition = new Double2(pos.MapX, pos.MapY);
			ViewModel.DrawingMasterID = pos.DrawingMasterID;
			ViewModel.FloorMasterID = pos.FloorMasterID;
			Device.BeginInvokeOnMainThread(() => Navigation.PopAsyncFixed());
		}

		/// <summary>
		/// Asset selection is limited to the current building and room and needs placement access
		/// like Room_Tapped.
		/// </summary>
		private async void Asset_Tapped()
		{
			if (ViewModel.HasPlacementAccess)
			{
				SelectAssetPage p = new SelectAssetPage(ViewModel.Building?.MasterID ?? 0, ViewModel.Room?.MasterID ?? 0, ViewModel.Asset?.MasterID ?? 0);
				p.AssetSelected += AssetSelected;
				await Navigation.PushAsyncFixed(p);
			}
			else
			{
				await DisplayAlert(L.T("No access"),
					L.T("You do not have access to the selected building, and must change it in order to change the related asset."),
					L.T("OK"));
			}
		}

		private void AssetSelected(object sender, AssetItem e)
		{
			((SelectAssetPage)sender).AssetSelected -= AssetSelected;
			ViewModel.Asset = e;
			Navigation.PopAsyncFixed();
		}

		/// <summary>
		/// Offers Planned, Assigned, Done, and either In progress when an external executor is set
		/// or Open when none is. The chosen text is matched back to a status by comparing with the
		/// same StatusToString values; Cancel matches none, so the status is left unchanged.
		/// </summary>
		private async void Status_Tapped()
		{
			var choices = new List<string>();

			choices.Add(WorkOrderUtilities.StatusToString(WorkOrderStatusEnum.PLANNED));

			choices.Add(WorkOrderUtilities.StatusToString(WorkOrderStatusEnum.ASSIGNED));
			if (ViewModel.ExternalExecutor != null)
			{
				// Only allow In progress for external executors
				choices.Add(WorkOrderUtilities.StatusToString(WorkOrderStatusEnum.IN_PROGRESS));
			}
			else
			{
				choices.Add(WorkOrderUtilities.StatusToString(WorkOrderStatusEnum.OPEN));
			}

			choices.Add(WorkOrderUtilities.StatusToString(WorkOrderStatusEnum.DONE));

			var res = await DisplayActionSheet(L.T("Status"), L.T("Cancel"), null, choices.ToArray());

			if (res == WorkOrderUtilities.StatusToString(WorkOrderStatusEnum.ASSIGNED))
			{
				ViewModel.Status = WorkOrderStatusEnum.ASSIGNED;
			}
			if (res == WorkOrderUtilities.StatusToString(WorkOrderStatusEnum.OPEN))
			{
				ViewModel.Status = WorkOrderStatusEnum.OPEN;
			}
			if (res == WorkOrderUtilities.StatusToString(WorkOrderStatusEnum.DONE))
			{
				ViewModel.Status = WorkOrderStatusEnum.DONE;
			}
			if (res == WorkOrderUtilities.StatusToString(WorkOrderStatusEnum.IN_PROGRESS))
			{
				ViewModel.Status = WorkOrderStatusEnum.IN_PROGRESS;
			}
			if (res == WorkOrderUtilities.StatusToString(WorkOrderStatusEnum.PLANNED))
			{
				ViewModel.Status = WorkOrderStatusEnum.PLANNED;
			}
		}

		/// <summary>
		/// All organisation pickers go through OpenOrganisationPage and report back to
		/// OrganisationItemSelected or OrganisationItemRemoved.
		/// </summary>
		private void Section_Tapped()
		{
			OpenOrganisationPage(new SelectOrganizationPage(OrganisationObjectType.Section, ViewModel.Section?.MasterID ?? 0, ViewModel.Section?.MasterID ?? 0));
		}

		private void SectionUser_Tapped()
		{
			OpenOrganisationPage(new SelectOrganizationPage(OrganisationObjectType.SectionUser, ViewModel.SectionUser?.MasterID ?? 0, ViewModel.Section?.MasterID ?? 0));
		}

		private void ServiceAgreement_Tapped()
		{
			OpenOrganisationPage(new SelectOrganizationPage(OrganisationObjectType.ServiceAgreement, ViewModel.ServiceAgreement?.MasterID ?? 0, ViewModel.Section?.MasterID ?? 0));
		}

		private void ExternalExecutor_Tapped()
		{
			// The external executor picker also gets the section, service agreement and building
			// IDs, each 0 when not set.
			OpenOrganisationPage(new SelectOrganizationPage(OrganisationObjectType.ExternalExecutor, ViewModel.ExternalExecutor?.MasterID ?? 0, ViewModel.Section?.MasterID ?? 0, ViewModel.ServiceAgreement?.MasterID ?? 0, ViewModel.Building?.MasterID ?? 0));
		}

		/// <summary>
		/// Needs a selected section. Offers the section's users as organisation contacts, the
		/// building's contact persons, and preselects the work order's existing contacts of type
		/// WORKORDER, or an empty list when it has none.
		/// </summary>
		private async void Contact_Tapped()
		{
			if (ViewModel.Section == null)
			{
				await DisplayAlert(L.T("No section selected"),
					L.T("You must select a section to change the contact person"),
					L.T("OK"));
				return;
			}


			var managers =
				UserCache.Instance.OrganisationCache.SectionUsers.Where(u => u.SectionID == ViewModel.Section.MasterID)
					.Select(u => new ExtendedMobileContactPerson(new MobileContactPerson
					{
						ContactType = ContactTypeEnum.ORGANIZATION,
						MasterID = u.MasterID,
						SectionMasterID = u.SectionID,
						Name = u.Name,
						Email = u.Email,
						PhoneNumber = u.PhoneNumber
					})).ToList();

			var extendedMobileContacts = UserCache.Instance.ContactPersonCache.GetContactPersonsForBuilding(ViewModel.Building?.RelatedContactPersonMasterIDs);
			var extendedMobileContactsSelected = ViewModel.WorkOrder.ContactPersons?.Where(u => u.ContactType == ContactTypeEnum.WORKORDER).Select(c => new ExtendedMobileContactPerson(c))?.ToList() ?? new List<ExtendedMobileContactPerson>();
			var page = new SelectContactPage(managers, extendedMobileContacts, extendedMobileContactsSelected);
			page.ItemSelected += ContactItemSelected;
			await Navigation.PushAsyncFixed(page);
		}

		/// <summary>
		/// The handler is removed before the picker is popped and the contact is stored.
		/// </summary>
		void ContactItemSelected(object sender, MobileContactPerson e)
		{
			(sender as SelectContactPage).ItemSelected -= ContactItemSelected;
			Navigation.PopAsyncFixed();
			ViewModel.Contact = e;
		}

		private void Account_Tapped()
		{
			OpenOrganisationPage(new SelectOrganizationPage(OrganisationObjectType.Account, ViewModel.Account?.MasterID ?? 0));
		}

		private void Project_Tapped()
		{
			OpenOrganisationPage(new SelectOrganizationPage(OrganisationObjectType.Project, ViewModel.Project?.MasterID ?? 0, 0, 0, ViewModel.Building?.MasterID ?? 0));
		}

		/// <summary>
		/// Subscribes both result events; whichever fires first removes both, so a picker reports
		/// at most once.
		/// </summary>
		private async void OpenOrganisationPage(SelectOrganizationPage page)
		{
			page.ItemSelected += OrganisationItemSelected;
			page.ItemRemoved += OrganisationItemRemoved;
			await Navigation.PushAsyncFixed(page);
		}
		
		/// <summary>
		/// Dispatches on the runtime type of the picked item. Only responsible user and external
		/// executor changes rebuild the allocation section, since they control the Contact row and
		/// its default value.
		/// </summary>
		private void OrganisationItemSelected(object sender, object e)
		{
			((SelectOrganizationPage)sender).ItemSelected -= OrganisationItemSelected;
			((SelectOrganizationPage)sender).ItemRemoved -= OrganisationItemRemoved;
			if (e is Section s)
			{
				ViewModel.Section = s;
			}
			else if (e is SectionUser su)
			{
				ViewModel.SectionUser = su;
				// With an external executor set, the contact follows the new responsible user as
				// an organisation contact.
				if (ViewModel.ExternalExecutor != null)
				{
					// Contact needs to be auto changed.
					ViewModel.Contact = new MobileContactPerson()
					{
						ContactType = ContactTypeEnum.ORGANIZATION,
						MasterID = ViewModel.SectionUser.MasterID,
						Name = ViewModel.SectionUser.Name,
						SectionMasterID = ViewModel.SectionUser.SectionID,
						Email = ViewModel.SectionUser.Email
					};
				}
				UpdateAssignmentFields();
			}
			else if (e is RPC_Company c)
			{
				ViewModel.ExternalExecutor = c;
				if (ViewModel.SectionUser != null)
				{
					// Contact needs to be auto changed
					ViewModel.Contact = new MobileContactPerson()
					{
						ContactType = ContactTypeEnum.ORGANIZATION,
						MasterID = ViewModel.SectionUser.MasterID,
						Name = ViewModel.SectionUser.Name,
						SectionMasterID = ViewModel.SectionUser.SectionID,
						Email = ViewModel.SectionUser.Email
					};
				}

				// Status is adjusted before the rebuild so it fits the new executor.
				UpdateStatus();

				UpdateAssignmentFields();
			}
			else if (e is RPC_ServiceAgreement sa)
			{
				ViewModel.ServiceAgreement = sa;
			}
			else if (e is RPC_Account a)
			{
				ViewModel.Account = a;
			}
			else if (e is RPC_Project p)
			{
				ViewModel.Project = p;
			}

			Navigation.PopAsyncFixed();
		}

		/// <summary>
		/// Example: setting an executor while the status is ASSIGNED or OPEN makes it ORDERED; with
		/// no executor, ORDERED or IN_PROGRESS falls back to ASSIGNED; other statuses stay as they
		/// are.
		/// </summary>
		private void UpdateStatus()
		{
			if (ViewModel.ExternalExecutor != null)
			{
				if (ViewModel.Status == WorkOrderStatusEnum.ASSIGNED ||
					ViewModel.Status == WorkOrderStatusEnum.OPEN)
				{
					ViewModel.Status = WorkOrderStatusEnum.ORDERED;
				}
			}
			else if (ViewModel.Status == WorkOrderStatusEnum.ORDERED ||
			    ViewModel.Status == WorkOrderStatusEnum.IN_PROGRESS)
			{
				ViewModel.Status = WorkOrderStatusEnum.ASSIGNED;
			}
		}
		
		/// <summary>
		/// Clearing a service agreement, executor or account sets it to null, and clearing the
		/// executor also adjusts the status; any other type only pops the picker.
		/// </summary>
		private void OrganisationItemRemoved(object sender, OrganisationObjectType e)
		{
			((SelectOrganizationPage)sender).ItemSelected -= OrganisationItemSelected;
			((SelectOrganizationPage)sender).ItemRemoved -= OrganisationItemRemoved;
			switch (e)
			{
				case OrganisationObjectType.ServiceAgreement:
					ViewModel.ServiceAgreement = null;
					break;
				case OrganisationObjectType.ExternalExecutor:
					ViewModel.ExternalExecutor = null;
					UpdateStatus();
					break;
				case OrganisationObjectType.Account:
					ViewModel.Account = null;
					break;
			}
			Navigation.PopAsyncFixed();
		}
	}
}
