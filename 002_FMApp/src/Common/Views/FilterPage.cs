/*
 * Lets the user edit a filter held by a FilterViewModel and returns it through the FilterSelected
 * event. The constructor creates and binds the view model, fills a segmented control with a work
 * order option and an asset option, and builds the form for the filter's current object type. The
 * form is rebuilt on the main thread whenever the object type or the sorting type changes. Picking
 * a filter value pushes a selection page; its event handler writes the result into the view model
 * and pops that page. The clear and apply handlers raise FilterSelected with the view model's
 * Filter.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Common.Controls;
using Common.Utilities;
using FM.Common.Caching;
using Common.Controls.Form;
using FM.Common.Models;
using FM.Common.ViewModels;
using FM.Common.Views;
using FM.PreventiveMaintenance.Utilities;
using FMApp.Assets.Views;
using FMApp.Common.ViewModels;
using Common.Extensions;
using FM.Service;

namespace FMApp.Common.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilterPage : ContentPage
    {
        /// <summary>
        /// Created once in the constructor. Every handler reads and writes the filter through this
        /// instance, so the form and FilterSelected use the same Filter object.
        /// </summary>
        private FilterViewModel ViewModel;

        /// <summary>
        /// folderType defaults to MyWorkOrders and is stored for the status selection page, which
        /// receives it.
        /// </summary>
        public FilterPage(Models.Filter filter, FilterType filterType, ViewContentTypeEnum folderType = ViewContentTypeEnum.MyWorkOrders)
        {
            ViewModel = new FilterViewModel(filter, filterType);
            ViewModel.WorkOrderFolderType = folderType;
            // The binding context is set before InitializeComponent, so bindings declared in the
            // XAML resolve against the view model when the page loads.
            BindingContext = ViewModel;

            // RegistrationTypeSegmentedControl and FormView are assigned here from the XAML, so
            // they must not be used before this call.
            InitializeComponent();

            // Each option's ID is the enum name from ToString(). The same string form is used to
            // preselect an option and to map the selection back in the ValueChanged handler. Text
            // holds only the display label.
            RegistrationTypeSegmentedControl.Children = new List<SegmentedControlOption>()
            {
                new SegmentedControlOption(CalbedexFmObjectTypeEnum.WorkOrder.ToString())
                {
                    Text = ObjectTypeHelper.GetStringForType(CalbedexFmObjectTypeEnum.WorkOrder)
                },
                new SegmentedControlOption(CalbedexFmObjectTypeEnum.Asset.ToString())
                {
                    Text = ObjectTypeHelper.GetStringForType(CalbedexFmObjectTypeEnum.Asset)
                }
            };

            RegistrationTypeSegmentedControl.SelectedOptionID = filter.ObjectType.ToString();
            // The handler is attached after the initial selection is set, so setting the initial
            // selection never calls it.
            RegistrationTypeSegmentedControl.ValueChanged += RegistrationTypeSegmentedControl_ValueChanged;

            SetupUI();
            // Builds the form sections for the filter's ObjectType at construction.
            SetListItems();
        }

        private void SetupUI()
        {
            NavigationPage.SetBackButtonTitle(this, Language.Translate("Back"));
            NavigationPage.SetHasBackButton(this, true);
        }

        private void SetListItems()
        {
            // The whole Items list is replaced on the main thread rather than updated in place.
            Device.BeginInvokeOnMainThread(() =>
            {
                FormView.Items = GetListItems();
            });
        }

        /// <summary>
        /// Public, so callers outside the page can also change the sort. It writes the new value to
        /// the Filter and then rebuilds the form so each sorting cell's checkmark is recomputed.
        /// </summary>
        public void SetSortingType(Models.Filter.SortingType type)
        {
            ViewModel.Filter.SelectedSortingType = type;

            Device.BeginInvokeOnMainThread(() =>
            {
                FormView.Items = GetListItems();
            });
        }

        private List<FormSection> GetListItems()
        {
            // Any ObjectType other than Asset or WorkOrder yields an empty list, so the form shows
            // no sections.
            switch (ViewModel.Filter.ObjectType)
            {
                case CalbedexFmObjectTypeEnum.Asset:
                    return GetListItemsForAsset();
                case CalbedexFmObjectTypeEnum.WorkOrder:
                    return GetListItemsForWorkOrder();
                default:
                    return new List<FormSection>();
            }
        }

        private List<FormSection> GetListItemsForAsset()
        {
            List<FormSection> result = new List<FormSection>();

            // The asset form has a single section holding the search entry and the disciplines
            // picker. It has no sorting section.
            result.Add(new FormSection
            {
                Title = L.T("Filter"),
                Children = new List<FormEntry>
                {
                    new TextFormEntry(ViewModel, nameof(ViewModel.SearchText))
                    {
                        Label = L.T("Enter search"),
                        IsTitle = true
                    },
                    new NavigateFormEntry(ViewModel, nameof(ViewModel.FilterDisciplines))
                    {
                        Label = L.T("Disciplines"),
                        Clicked = () =>
                        {
                            // Opens the disciplines page, which starts from the current
                            // DisciplineFilter.
                            SelectDisciplines();
                        }
                    }
                }
            });

            return result;
        }

        private List<FormSection> GetListItemsForWorkOrder()
        {
            List<FormSection> result = new List<FormSection>();

            // SORTING SECTION

            result.Add(new FormSection
            {
                Title = L.T("Sorting"),
                Children = new List<FormEntry>
                {
                    new NavigateFormEntry(ViewModel, nameof(ViewModel.SortType))
                    {
                        // All three sorting cells bind to SortType. Only the cell matching
                        // ViewModel.SelectedSortingType gets a checkmark, and only when the form
                        // is built. For example, tapping "Estate" calls SetSortingType(Estate) and
                        // rebuilds the form, so Estate shows the checkmark and Deadline loses it.
                        Label = L.T("Deadline date"),
                        CellAccessory = ViewModel.SelectedSortingType == Models.Filter.SortingType.Deadline ? AccessoryType.Checkmark : AccessoryType.None,
                        Clicked = () =>
                        {
                            SetSortingType(Models.Filter.SortingType.Deadline);
                        }
                    },
                    new NavigateFormEntry(ViewModel, nameof(ViewModel.SortType))
                    {
                        Label = L.T("Closest (GPS)"),
                        CellAccessory = ViewModel.SelectedSortingType == Models.Filter.SortingType.ClosestGPS    ? AccessoryType.Checkmark : AccessoryType.None,
                        Clicked = () =>
                        {
                            SetSortingType(Models.Filter.SortingType.ClosestGPS);
                        }
                    },
                    new NavigateFormEntry(ViewModel, nameof(ViewModel.SortType))
                    {
                        Label = L.T("Estate"),
                        CellAccessory = ViewModel.SelectedSortingType == Models.Filter.SortingType.Estate          ? AccessoryType.Checkmark : AccessoryType.None,
                        Clicked = () =>
                        {
                            SetSortingType(Models.Filter.SortingType.Estate);
                        }
                    },
                }
            });

            // FILTER SECTION

            result.Add(new FormSection
            {
                Title = L.T("Filter"),
                Children = new List<FormEntry>
                {
                    new TextFormEntry(ViewModel, nameof(ViewModel.SearchText))
                    {
                        // Both forms bind their search entry to ViewModel.SearchText, so the typed
                        // text reappears after switching between work orders and assets.
                        Label = L.T("Enter search"),
                        IsTitle = true
                    },
                    new NavigateFormEntry(ViewModel, nameof(ViewModel.FilterDeadline))
                    {
                        Label = L.T("Deadline filter"),
                        Clicked = () =>
                        {
                            SelectWorkOrderDueFilter();
                        }
                    },
                    new NavigateFormEntry(ViewModel, nameof(ViewModel.FilterStatus))
                    {
                        Label = L.T("Status filter"),
                        Clicked = () =>
                        {
                            SelectWorkOrderStatus();
                        }
                    },
                    new NavigateFormEntry(ViewModel, nameof(ViewModel.FilterPriority))
                    {
                        Label = L.T("Priority"),
                        Clicked = () =>
                        {
                            SelectWorkOrderPriority();
                        }
                    },
                    new NavigateFormEntry(ViewModel, nameof(ViewModel.FilterBuildingName))
                    {
                        Label = L.T("Building"),
                        Clicked = () =>
                        {
                            SelectBuilding();
                        }
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// async void, so the click that triggers it does not wait for the action sheet, and the
        /// caller cannot observe its exceptions.
        /// </summary>
        private async void SelectWorkOrderDueFilter()
        {
            // Max amount of options in action sheet is 6
            string[] dueFilterValues = new string[]
            {
                WorkOrderUtilities.DueFilterToString(WorkOrderDueFilterEnum.All),
                WorkOrderUtilities.DueFilterToString(WorkOrderDueFilterEnum.Overdue),
                WorkOrderUtilities.DueFilterToString(WorkOrderDueFilterEnum.NextHour),
                WorkOrderUtilities.DueFilterToString(WorkOrderDueFilterEnum.Today),
                WorkOrderUtilities.DueFilterToString(WorkOrderDueFilterEnum.Tomorrow),
                WorkOrderUtilities.DueFilterToString(WorkOrderDueFilterEnum.Thisweek)
            };

            // No destructive button is passed (null), so none is shown. Whatever
            // comes back, including the cancel text when the sheet is dismissed, is handed to
            // StringToDueFilter, which decides the resulting DeadlineFilter.
            string selectedFilter = await DisplayActionSheet(L.T("Deadline filter"), L.T("Cancel"), null, dueFilterValues);
            ViewModel.DeadlineFilter = WorkOrderUtilities.StringToDueFilter(selectedFilter);
        }

        private async void SelectWorkOrderStatus()
        {
            // The status page receives the current StatusFilter and the folder type passed to this
            // page's constructor.
            SelectWorkOrderStatusPage statusPage = new SelectWorkOrderStatusPage(ViewModel.StatusFilter, ViewModel.WorkOrderFolderType);
            statusPage.ItemsSelected += StatusesSelected;
            await Navigation.PushAsyncFixed(statusPage, true);
        }

        /// <summary>
        /// Replaces StatusFilter with the list the status page reports, then pops that page to
        /// return here. The pop is not awaited.
        /// </summary>
        private void StatusesSelected(object sender, List<WorkOrderStatusEnum> workOrderStatusEnums)
        {
            ViewModel.StatusFilter = workOrderStatusEnums;
            Navigation.PopAsyncFixed(true);
        }

        private async void SelectWorkOrderPriority()
        {
            // Works like the status picker: the current PriorityFilter goes in, and the result
            // comes back through ItemsSelected.
            SelectWorkOrderPriorityPage priorityPage = new SelectWorkOrderPriorityPage(ViewModel.PriorityFilter);
            priorityPage.ItemsSelected += PrioritiesSelected;
            await Navigation.PushAsyncFixed(priorityPage, true);
        }

        private void PrioritiesSelected(object sender, List<WorkOrderPriorityEnum> workOrderPriorityEnums)
        {
            // Replaces the whole priority list and then pops the priority page, without awaiting
            // the pop.
            ViewModel.PriorityFilter = workOrderPriorityEnums;
            Navigation.PopAsyncFixed(true);
        }

        private async void SelectDisciplines()
        {
            // Reached only from the asset form. The disciplines are identified by integer IDs.
            SelectDisciplinesPage disciplinesPage = new SelectDisciplinesPage(ViewModel.DisciplineFilter);
            disciplinesPage.ItemsSelected += DisciplinesSelected;
            await Navigation.PushAsyncFixed(disciplinesPage, true);
        }

        private void DisciplinesSelected(object sender, List<int> disciplineMasterIDs)
        {
            // Replaces DisciplineFilter with the reported ID list and then pops the disciplines
            // page.
            ViewModel.DisciplineFilter = disciplineMasterIDs;
            Navigation.PopAsyncFixed(true);
        }

        private async void SelectBuilding()
        {
            // The location page opens in building mode with a filter context. Its result arrives
            // through SelectionFinishedHandler rather than ItemsSelected.
            SelectLocationPage locationPage = new SelectLocationPage(new SelectLocationPageSettings(SelectLocationType.Building, LocationContext.Filter));
            locationPage.SelectionFinishedHandler += BuildingSelected;

            await Navigation.PushAsyncFixed(locationPage, true);
        }

        private void BuildingSelected(object sender, FM.Common.Views.SelectedLocation e)
        {
            // Only the SelectedBuilding part of the reported location is stored as the building
            // filter.
            ViewModel.BuildingFilter = e.SelectedBuilding;
            Navigation.PopAsyncFixed(true);
        }

        private void RegistrationTypeSegmentedControl_ValueChanged(object sender, EventArgs e)
        {
            // Any option ID that is not the Asset name maps to WorkOrder. ObjectType is written
            // directly on the Filter, and the form is then rebuilt for the new type.
            ViewModel.Filter.ObjectType = RegistrationTypeSegmentedControl.SelectedOptionID == CalbedexFmObjectTypeEnum.Asset.ToString() ? CalbedexFmObjectTypeEnum.Asset : CalbedexFmObjectTypeEnum.WorkOrder;
            SetListItems();
        }

        private void ClearFilterClickHandler()
        {
            // Clears the view model without raising FilterSelected, unlike ClearButton_Clicked.
            ViewModel.Clear();
        }

        /// <summary>
        /// Returning true tells the platform the back press has been handled; this page pops itself
        /// instead. FilterSelected is not raised, and values written directly to the Filter, such
        /// as ObjectType and SelectedSortingType, are not reverted here.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Navigation.PopAsyncFixed(true);
            return true;
        }

        /// <summary>
        /// Raised with ViewModel.Filter by the apply and clear handlers and by OKHandler. The page
        /// does not close itself after raising it. The null-conditional invoke makes it a no-op
        /// when there are no subscribers.
        /// </summary>
        public event EventHandler<Models.Filter> FilterSelected;

        private void OKHandler()
        {
            // Raises the event with the current Filter in the same way as ApplyButton_Clicked.
            FilterSelected?.Invoke(this, ViewModel.Filter);
        }

        private void ClearButton_Clicked(object sender, EventArgs e)
        {
            // Clearing first means subscribers receive the reset filter.
            ViewModel.Clear();
            FilterSelected?.Invoke(this, ViewModel.Filter);
        }

        private void ApplyButton_Clicked(object sender, EventArgs e)
        {
            // Reports the Filter as currently edited.
            FilterSelected?.Invoke(this, ViewModel.Filter);
        }
    }
}
