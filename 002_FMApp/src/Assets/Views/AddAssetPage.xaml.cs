/*
 * Builds and drives a form for creating or editing an asset, on top of an AddAssetViewModel that
 * is also the page's binding context. The view model's events call back into the page for send,
 * delete, missing-field and classification changes. The form is a list of FormSection objects in
 * EditView: a first section and a placement section, then optional product, warranty and meter
 * sections and a layer-field section. Each Update*Fields method copies the current list, swaps its
 * own section by UID and pushes the whole list back. Picker pages are pushed for classification,
 * disciplines, product, unit, building, room and map, and their selection callbacks write into the
 * view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using FMApp.Assets.ViewModels;
using System.Threading.Tasks;
using System.Reflection;
using FMApp.Products.Views;
using Common.Controls.Form;
using Common.Extensions;
using FMApp.Common.Views;
using FMApp.Common.ViewModels;
using PopupPage = Rg.Plugins.Popup.Pages.PopupPage;
using FM.Service;
using FMApp.Common.Helpers;
using Common.Utilities;
using System.Collections.Concurrent;
using FM.Common.Models;
using Common.Controls;
using Common.Controls.Tree;
using FM.Common.Views;
using FM.Common.Caching;
using Calbedex.Shared.Geometry2D;

namespace FMApp.Assets.Views
{
    public partial class AddAssetPage : ContentPage
    {
        /// <summary>
        /// Raised after the user confirms deletion and the modal page has been popped.
        /// </summary>
        public event EventHandler DeleteCompleted;

        /// <summary>
        /// Holds the form state; the constructor assigns it and sets it as BindingContext before
        /// InitializeComponent runs.
        /// </summary>
        AddAssetViewModel ViewModel;
        /// <summary>
        /// Builds the section for the asset's layer data; UpdateLayerFields needs it, so the
        /// constructor creates it before SetupUI.
        /// </summary>
        LayerFieldFormViewHelper FormViewHelper;
        ViewReport report;
        /// <summary>
        /// UID shared by every placement section that GetPlacementSection returns, so
        /// UpdatePlacementFields can find and replace the current one.
        /// </summary>
        string PlacementUID = "placementSectionUID";

        /// <summary>
        /// Raised from Send_Clicked after the modal page is popped, with null event args.
        /// </summary>
        public event EventHandler AddAssetSent;


        public AddAssetPage(AssetMobile asset, bool isNewAsset = false, ViewReport report = null)
        {
            // The view model is created and its events are wired before InitializeComponent, so
            // the XAML bindings see a ready context.
            ViewModel = new AddAssetViewModel(asset, isNewAsset, report);
            BindingContext = ViewModel;
            ViewModel.SendHandler += Send_Clicked;
            ViewModel.MissingFieldsHandler += ViewModel_MissingFieldsHandler;
            ViewModel.ClassificationChanged += ClassificationChanged;
            ViewModel.DeleteClicked += ViewModel_DeleteClicked;

            InitializeComponent();

            // EditView comes from InitializeComponent, so SetupUI can only fill it after that
            // call.
            FormViewHelper = new LayerFieldFormViewHelper(ViewModel.Asset.LayerData, Navigation);

            SetupUI();

            // Photo file cleanup runs on a background task that is not awaited, so the page opens
            // without waiting for it.
            Task.Factory.StartNew(() =>
            {
                DependencyService.Get<global::Common.DependencyServices.IAppUtils>().CleanUpPhotoFiles();
            });
        }

        public AddAssetPage(AssetMobile asset, ViewReport report = null) : this(asset, false, report)
        {
            // Only this overload stores the report in the field; the other passes it on to the
            // view model only.
            this.report = report;
        }

        /// <summary>
        /// Deletes only after the user confirms. The modal page is popped before DeleteCompleted is
        /// raised, so listeners run after the page has closed.
        /// </summary>
        async void ViewModel_DeleteClicked(object sender, EventArgs e)
        {
            if (await DisplayAlert(L.T("Delete asset?"), L.T("Are you sure you want to delete this asset?"),
                    L.T("Delete"), L.T("Cancel")))
            {
                ViewModel.Delete();
                await Navigation.PopModalAsyncFixed();
                DeleteCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        void SetupUI()
        {
            // EditView starts as [first section, placement section]. The Update calls below then
            // add sections in this order: product at 2, warranty at min(3, count), layer at the
            // end, meter at 2.
            EditView.Items = GetEditItems();

            UpdateProductFields();
            UpdateWarrantyFields();
            UpdateLayerFields();
            UpdateMeterFields();

            // A MasterID of zero or less means the asset has no stored record yet, so there is
            // nothing to delete and the Delete button is removed.
            if (ViewModel.Asset.MasterID <= 0)
            {
                ToolbarItems.Remove(DeleteButton);
            }

            // IOS dont have a toolbar on modally pages
            if (Device.OS == TargetPlatform.iOS)
            {
                // On iOS the send button's icon is cleared, and a left-side Cancel button is added
                // that closes the modal page.
                SendButton.Icon = null;
                var backButton = new ToolbarItem()
                {
                    Text = L.T("Cancel"),
                    Order = ToolbarItemOrder.Primary,
                    Command = new Command((x) => { Navigation.PopModalAsyncFixed(); })
                };
                backButton.SetIsLeftBarButton(true);

                ToolbarItems.Add(backButton);
            }
        }

        /// <summary>
        /// Returns the two fixed sections, name/description/classification/disciplines/photos and
        /// placement, that the optional sections are later placed around.
        /// </summary>
        List<FormSection> GetEditItems()
        {
            var items = new List<FormSection>();

            var firstSection = new FormSection
            {
                Title = ""
            };

            firstSection.Children = new List<FormEntry>
                {
                    //Asset name and decsription
                    new TextFormEntry(ViewModel, "Name", null){
                        Label = Language.Translate("Asset name"), IsTitle = true
                    },
                    new global::Common.Controls.Form.Entries.TextMultiLineFormEntry(ViewModel, "Description", "")
                    { Label = Language.Translate("Description"), MinimumLines = 1 },
                    new NavigateFormEntry(ViewModel, "ClassificationName")
                    {
                        Label = Language.Translate("Classification"),
                        Orientation = NavigateFormEntry.CellOrientation.Left,
                        Clicked = Classification_Tapped,
                        IsRequired = true,
                    },
                    new NavigateFormEntry(ViewModel, "DisciplineName")
                    {
                        Label = Language.Translate("Disciplines"),
                        Orientation = NavigateFormEntry.CellOrientation.Left,
                        Clicked = Discipline_Tapped,
                        IsRequired = true
                    },
                    new global::Common.Controls.Form.Entries.PhotoFormEntry(this, ViewModel, "Photos")
                };

            items.Add(firstSection);

            items.Add(GetPlacementSection());

            return items;
        }

        /// <summary>
        /// The UID "Products" lets UpdateProductFields find and replace this section on each
        /// rebuild.
        /// </summary>
        public FormSection GetProductItems()
        {
            var productSection = new FormSection
            {
                UID = "Products",
                Title = L.T("Product")
            };

            //Product
            productSection.Children = new List<FormEntry>
                {
                    new NavigateFormEntry(ViewModel, "ProductName")
                    {
                        Label = Language.Translate("Product name"),
                        Orientation = NavigateFormEntry.CellOrientation.Left,
                        Clicked = Product_Tapped,
                    },
                };

            return productSection;
        }

        /// <summary>
        /// The UID "Meters" lets UpdateMeterFields find and replace this section. Number, unit and
        /// overflow are marked required.
        /// </summary>
        public FormSection GetMeterItems()
        {
            var meterSection = new FormSection
            {
                UID = "Meters",
                Title = L.T("Meter")
            };

            meterSection.Children = new List<FormEntry>
                {
                    new TextFormEntry(ViewModel, "MeterNumber", null)
                    {
                        Label = Language.Translate("Meter number"),
                        IsRequired = true
                    },
                    new TextFormEntry(ViewModel, "MeterDeliveryID", null)
                    {
                        Label = Language.Translate("Delivery ID"),
                    },
                    new NavigateFormEntry(ViewModel, "MeterUnit", null)
                    {
                        Label = Language.Translate("Unit"),
                        IsRequired = true,
                        Orientation = NavigateFormEntry.CellOrientation.Left,
                        Clicked = MeterUnit_Tapped,
                    },
                    new IntegerFormEntry(ViewModel, "MeterOverflow", null)
                    {
                        Label = Language.Translate("Overflow"),
                        IsRequired = true
                    }
                };

            return meterSection;
        }

        /// <summary>
        /// The placement section is always present from GetEditItems, so after removal it goes back
        /// at index 1, directly under the first section.
        /// </summary>
        void UpdatePlacementFields()
        {
            var newItems = new List<FormSection>(EditView.Items);

            var newSection = GetPlacementSection();
            var sectionToRemove = newItems.FirstOrDefault(x => x.UID == newSection.UID);

            if (sectionToRemove != null)
                newItems.Remove(sectionToRemove);

            newItems.Insert(1, newSection);
            EditView.UpdateItems(newItems);
        }

        /// <summary>
        /// Picks one of three layouts from the view model. With no building, map position or lot,
        /// it shows both "place" buttons. With a position or lot but no building, it shows a GPS
        /// row plus the building button. With a building set, even if a position is also set, it
        /// shows building and room rows plus the map button.
        /// </summary>
        FormSection GetPlacementSection()
        {
            //Placement
            var buildingButton = new NavigateFormEntry(ViewModel, "", null)
            {
                Image = Device.RuntimePlatform == Device.iOS ? "Add.png" : "Plus.png",
                ImageTintColor = CalbedexUtil.CalbedexGreenColor,
                LabelColor = CalbedexUtil.CalbedexGreenColor,
                Label = Language.Translate("Place on building"),
                CellAccessory = AccessoryType.Disclosure,
                Clicked = Building_Tapped
            };

            var mapButton = new NavigateFormEntry(ViewModel, "", null)
            {
                Image = Device.RuntimePlatform == Device.iOS ? "Add.png" : "Plus.png",
                ImageTintColor = CalbedexUtil.CalbedexGreenColor,
                LabelColor = CalbedexUtil.CalbedexGreenColor,
                Label = Language.Translate("Place on map"),
                CellAccessory = AccessoryType.Disclosure,
                Clicked = Map_Tapped
            };

            // Both add buttons bind to an empty property name, so they act only as tap targets.
            if (ViewModel.Building == null && !ViewModel.MapPosition.HasValue && ViewModel.Lot == null)
            {
                return new FormSection
                {
                    Title = Language.Translate("Placement"),
                    UID = PlacementUID,
                    Children = new List<FormEntry>
                            {
                                buildingButton,
                                mapButton,
                            }
                };
            }
            else if (ViewModel.MapPosition.HasValue || ViewModel.Lot != null)
            {
                // A position or lot together with a building falls through to the building layout
                // below.
                if (ViewModel.Building == null)
                {
                    var gpsSection = new FormSection
                    {
                        Title = Language.Translate("Placement"),
                        UID = PlacementUID
                    };
                    var gpsChildren = new List<FormEntry>();
                    // The GPS row shows LotName, and tapping it reopens the map picker.
                    gpsChildren.Add(new NavigateFormEntry(ViewModel, "LotName")
                    {
                        Label = Language.Translate("GPS"),
                        Orientation = NavigateFormEntry.CellOrientation.Left,
                        Clicked = Map_Tapped,
                    });
                    gpsChildren.Add(buildingButton);
                    gpsSection.Children = gpsChildren;
                    return gpsSection;
                }
            }

            var buildingSection = new FormSection
            {
                Title = Language.Translate("Placement"),
                UID = PlacementUID
            };

            var buildingChildren = new List<FormEntry>();

            //building              
            buildingChildren.Add(new NavigateFormEntry(ViewModel, "BuildingName")
            {
                Label = Language.Translate("Building"),
                Orientation = NavigateFormEntry.CellOrientation.Left,
                Clicked = Building_Tapped,
            });

            //room
            buildingChildren.Add(new NavigateFormEntry(ViewModel, "RoomName", allowEditProperty: "ShowRoom")
            {
                Label = Language.Translate("Room"),
                Orientation = NavigateFormEntry.CellOrientation.Left,
                Clicked = Room_Tapped,
            });

            buildingChildren.Add(mapButton);

            buildingSection.Children = buildingChildren;

            return buildingSection;
        }

        /// <summary>
        /// The map picker opens at the current lot (0 when there is none) and at the current map
        /// position. The result comes back through PositionSelected(object, SelectedLocation).
        /// </summary>
        async void Map_Tapped()
        {
            var page = new SelectLocationPage(new SelectLocationPageSettings(SelectLocationType.All,
                LocationContext.None), ViewModel.Lot?.MasterID ?? 0, position: ViewModel.MapPosition);
            page.SelectionFinishedHandler += PositionSelected;
            await Navigation.PushAsyncFixed(page);
        }

        /// <summary>
        /// This handler unsubscribes itself first, so the picker calls it only once. Clearing
        /// Building moves the placement into the GPS layout, or the empty layout when no lot or
        /// position was selected.
        /// </summary>
        void PositionSelected(object sender, SelectedLocation location)
        {
            (sender as SelectLocationPage).SelectionFinishedHandler -= PositionSelected;
            ViewModel.Lot = location.SelectedLot;
            ViewModel.MapPosition = location.SelectedPosition;
            ViewModel.Building = null;
            Navigation.PopAsyncFixed();

            UpdatePlacementFields();
        }

        /// <summary>
        /// Each ListItem carries an EnergyMobileUnitEnum value in Data, which UnitSelected turns
        /// into the stored unit string.
        /// </summary>
        void MeterUnit_Tapped()
        {
            var units = new List<ListItem>();
            units.Add(new ListItem()
            {
                Name = L.T("Liter oil (abbr)"),
                Data = EnergyMobileUnitEnum.LiterOil
            });

            units.Add(new ListItem()
            {
                Name = L.T("Kilowatt hours (abbr)"),
                Data = EnergyMobileUnitEnum.KiloWattHours
            });

            units.Add(new ListItem()
            {
                Name = L.T("Cubic meter water (abbr)"),
                Data = EnergyMobileUnitEnum.CubicMeterWater
            });

            units.Add(new ListItem()
            {
                Name = L.T("Megawatt hours (abbr)"),
                Data = EnergyMobileUnitEnum.MegaWattHours
            });

            units.Add(new ListItem()
            {
                Name = L.T("Cubic meter natural gas (abbr)"),
                Data = EnergyMobileUnitEnum.CubicMeterNaturalGas
            });

            var page = new SelectItemPage(L.T("Select unit"), units);
            page.ItemSelected += UnitSelected;

            Navigation.PushAsyncFixed(page);
        }

        /// <summary>
        /// Data is a boxed enum, so ToString yields the member name; for example, picking "Kilowatt
        /// hours (abbr)" stores "KiloWattHours".
        /// </summary>
        void UnitSelected(object sender, ListItem e)
        {
            ViewModel.MeterUnit = e.Data.ToString();
            Navigation.PopAsyncFixed();
        }

        void Product_Tapped()
        {
            // The filter's classification code is built from an empty string, and the current
            // classification name is passed to the list page as a separate argument.
            var page = new ProductListPage(CreateFilterForFolder(""), ViewModel.ClassificationName);
            page.ProductEventHandler += SelectProduct;
            Navigation.PushAsyncFixed(page);
        }

        /// <summary>
        /// A null item or a MasterID of -1 clears the product. Otherwise a ProductMobile is built
        /// from the item's ID, title and warranty.
        /// </summary>
        void SelectProduct(object sender, ProductListItem e)
        {
            if (e == null || e.MasterID == -1)
            {
                ViewModel.Product = null;
                return;
            }

            ViewModel.Product = new ProductMobile()
            {
                MasterID = e.MasterID,
                Name = e.Title,
                Warranty = e.Warranty
            };
        }

        public ProductFilter CreateFilterForFolder(string classificationCode)
        {
            return new ProductFilter()
            {
                ClassificationCode = classificationCode,
            };
        }

        /// <summary>
        /// The UID "Warranty" lets UpdateWarrantyFields find and replace this section.
        /// RemainingWarranty is shown read-only through a LabelFormEntry.
        /// </summary>
        public FormSection GetWarrantyItems()
        {
            var warrantySection = new FormSection
            {
                UID = "Warranty",
                Title = L.T("Warranty")
            };

            warrantySection.Children = new List<FormEntry>
                {
                    new DateFormEntry(ViewModel, "InstallDate")
                    {
                        Label = L.T("Install date"),
                    },
                    new DateFormEntry(ViewModel, "WarrantyStartDate")
                    {
                        Label = L.T("Warranty start date"),
                    },
                    new DateFormEntry(ViewModel, "WarrantyEndDate")
                    {
                        Label = L.T("Warranty end date"),
                    },
                    new LabelFormEntry(ViewModel, "RemainingWarranty")
                    {
                        Label = L.T("Remaining warranty")
                    }
                };

            return warrantySection;
        }

        /// <summary>
        /// Rebuilds every classification-dependent section in the same order as SetupUI. With
        /// products, warranty and meter all on, each rebuild ends at [first, placement, meter,
        /// product, warranty, layer]. Product first moves ahead of meter, then meter is put back at
        /// index 2.
        /// </summary>
        void ClassificationChanged(object sender, ClassificationMobile e)
        {
            UpdateProductFields();
            UpdateWarrantyFields();
            UpdateLayerFields();
            UpdateMeterFields();
        }

        /// <summary>
        /// When ShowProducts is false or there is no classification, the old section is removed and
        /// nothing is re-added, so the section disappears.
        /// </summary>
        void UpdateProductFields()
        {
            var newItems = new List<FormSection>(EditView.Items);

            var newSection = GetProductItems();
            var sectionToRemove = newItems.FirstOrDefault(x => x.UID == newSection.UID);

            if (sectionToRemove != null)
                newItems.Remove(sectionToRemove);

            // A null Classification counts as false here through the null-coalescing operator.
            if (ViewModel.Classification?.ShowProducts ?? false)
            {
                newItems.Insert(2, newSection);
            }

            EditView.UpdateItems(newItems);
        }

        void UpdateWarrantyFields()
        {
            var newItems = new List<FormSection>(EditView.Items);

            var newSection = GetWarrantyItems();
            var sectionToRemove = newItems.FirstOrDefault(x => x.UID == newSection.UID);

            if (sectionToRemove != null)
                newItems.Remove(sectionToRemove);

            if (ViewModel.Classification?.ShowWarranty ?? false)
            {
                // Index 3 is below the product section; with only the first and placement sections
                // present, the section is added after them.
                newItems.Insert(Math.Min(3, newItems.Count), newSection);
            }

            EditView.UpdateItems(newItems);
        }

        /// <summary>
        /// Unlike the other sections, the layer section is always re-added, at the end, using
        /// whatever UID the helper assigns.
        /// </summary>
        void UpdateLayerFields()
        {
            var newItems = new List<FormSection>(EditView.Items);

            var newSection = FormViewHelper.GetFormSection(ViewModel.LayerFields);
            var sectionToRemove = newItems.FirstOrDefault(x => x.UID == newSection.UID);

            if (sectionToRemove != null)
                newItems.Remove(sectionToRemove);

            newItems.Add(newSection);

            EditView.UpdateItems(newItems);
        }

        /// <summary>
        /// When IsMeter is true, an asset without a meter gets a new MeterMobile with an overflow
        /// of 99999. An existing meter's values are copied into the view model's meter properties.
        /// When IsMeter is false, the section is removed and the asset's meter is left as it is.
        /// </summary>
        void UpdateMeterFields()
        {
            var newItems = new List<FormSection>(EditView.Items);

            var newSection = GetMeterItems();
            var sectionToRemove = newItems.FirstOrDefault(x => x.UID == newSection.UID);

            if (sectionToRemove != null)
                newItems.Remove(sectionToRemove);

            if (ViewModel.Classification?.IsMeter ?? false)
            {
                if (ViewModel.Asset.Meter == null)
                {
                    ViewModel.Asset.Meter = new MeterMobile()
                    {
                        OverflowValue = 99999
                    };
                }
                else
                {
                    ViewModel.MeterNumber = ViewModel.Asset.Meter.MeterNumber;
                    ViewModel.MeterDeliveryID = ViewModel.Asset.Meter.DeliveryID;
                    // The cast to int truncates any fractional part of OverflowValue.
                    ViewModel.MeterOverflow = (int)ViewModel.Asset.Meter.OverflowValue;
                    // The enum value is stored by name, the same form UnitSelected writes.
                    ViewModel.MeterUnit = ViewModel.Asset.Meter.Unit.ToString();
                }

                // Inserted at 2, so the meter section sits above the product and warranty sections
                // when those are present.
                newItems.Insert(2, newSection);
            }

            EditView.UpdateItems(newItems);
        }

        /// <summary>
        /// When the classification cache is empty, this tap only starts a user-initiated cache
        /// update and opens no page, so a later tap shows the picker.
        /// </summary>
        void Classification_Tapped()
        {
            if (UserCache.Instance.AssetHierarchyCache.Classifications == null || UserCache.Instance.AssetHierarchyCache.Classifications.Count == 0)
            {
                UserCache.Instance.AssetHierarchyCache.Update(force: false, userInitiated: true);
            }
            else
            {
                // The tree opens with the current ClassificationMasterID passed as its initial
                // selection.
                var page = new SelectTreeItemPage(L.T("Select classification"),
                UserCache.Instance.AssetHierarchyCache.ClassificationHierarchy, ViewModel.ClassificationMasterID);
                page.ItemSelected += ClassificationSelected;
                Navigation.PushAsyncFixed(page);
            }
        }

        void ClassificationSelected(object sender, TreeNode treeNode)
        {
            // A null node gives 0. Only a positive ID is saved to the config as the last used
            // classification.
            ViewModel.ClassificationMasterID = treeNode?.ID ?? 0;
            if (ViewModel.ClassificationMasterID > 0)
            {
                UserCache.Instance.Config.LastUsedClassificationMasterID = ViewModel.ClassificationMasterID;
                UserCache.Instance.Config.Save();
            }

            Navigation.PopAsyncFixed();
        }

        /// <summary>
        /// A null discipline list is replaced with an empty one, so the picker always gets a list.
        /// </summary>
        void Discipline_Tapped()
        {
            var page = new SelectDisciplinesPage(
                ViewModel.Asset.DisciplineMasterIDs ?? new List<int>());

            page.ItemsSelected += DisciplinesSelected;

            Navigation.PushAsyncFixed(page);
        }

        /// <summary>
        /// The selected IDs replace the view model's list as a whole; they are not merged into it.
        /// </summary>
        void DisciplinesSelected(object sender, List<int> selectedMasterIDs)
        {
            ViewModel.DisciplineMasterIDs = selectedMasterIDs;

            Navigation.PopAsyncFixed();
        }

        /// <summary>
        /// The building picker is limited to buildings without rooms and opens at the current
        /// building, or 0 when there is none.
        /// </summary>
        async void Building_Tapped()
        {
            var page = new SelectLocationPage(new SelectLocationPageSettings(SelectLocationType.BuildingWithoutRoom,
                LocationContext.None), ViewModel.Building?.MasterID ?? 0, position: null, false, false);
            page.SelectionFinishedHandler += Page_BuildingSelected;
            await Navigation.PushAsyncFixed(page);
        }

        /// <summary>
        /// Only Building is set here; Lot and MapPosition stay as they were. A building always
        /// selects the building layout, so the rebuild shows the building and room rows.
        /// </summary>
        void Page_BuildingSelected(object sender, SelectedLocation location)
        {
            ViewModel.Building = location.SelectedBuilding;
            UpdatePlacementFields();
            Navigation.PopAsyncFixed();
        }

        /// <summary>
        /// The room picker starts from the asset's related building and room IDs and its MapX/MapY.
        /// Either a room or a room-plus-position result comes back through the two events below.
        /// </summary>
        async void Room_Tapped()
        {
            var page = new SelectRoomPage(ViewModel?.Asset.RelatedBuildingMasterID ?? 0, ViewModel?.Asset.RelatedRoomMasterID ?? 0, new Double2(ViewModel?.Asset.MapX ?? 0, ViewModel.Asset?.MapY ?? 0), true);
            page.RoomSelected += RoomSelected;
            page.PositionSelected += PositionSelected;
            await Navigation.PushAsyncFixed(page);
        }

        /// <summary>
        /// Both handlers are detached from the room page, so only the first event it raises is
        /// handled. A plain room choice clears any previous position and takes the floor from the
        /// room.
        /// </summary>
        void RoomSelected(object sender, RoomMobile e)
        {
            (sender as SelectRoomPage).RoomSelected -= RoomSelected;
            (sender as SelectRoomPage).PositionSelected -= PositionSelected;
            ViewModel.Room = e;
            ViewModel.Position = null;
            ViewModel.FloorMasterID = e.FloorMasterId;
            // The page is popped through the main-thread dispatcher, because navigation must run
            // on the UI thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                Navigation.PopAsyncFixed();
            });
        }

        /// <summary>
        /// Same detach as RoomSelected, but the picked MapX/MapY is stored as the position, with
        /// the room and floor ID from the same result.
        /// </summary>
        void PositionSelected(object sender, RoomMobileAndMapPos pos)
        {
            (sender as SelectRoomPage).RoomSelected -= RoomSelected;
            (sender as SelectRoomPage).PositionSelected -= PositionSelected;
            ViewModel.Room = pos.RoomMobile;
            ViewModel.Position = new Double2(pos.MapX, pos.MapY);
            ViewModel.FloorMasterID = pos.FloorMasterID;
            Device.BeginInvokeOnMainThread(() =>
            {
                Navigation.PopAsyncFixed();
            });
        }

        /// <summary>
        /// Invoked through the view model's SendHandler. The modal page is closed before
        /// AddAssetSent is raised.
        /// </summary>
        void Send_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsyncFixed();
            AddAssetSent?.Invoke(this, null);
        }

        /// <summary>
        /// For example, missing fields ["Name", "Classification"] produce the translated heading, a
        /// colon, a blank line, then "Name, Classification".
        /// </summary>
        void ViewModel_MissingFieldsHandler(object sender, List<string> missingFields)
        {
            var message = Language.Translate("The following fields are required") + ":\n\n" + string.Join(", ", missingFields);
            DisplayAlert(Language.Translate("Missing fields"), message, Language.Translate("OK"));
        }
    }
}
