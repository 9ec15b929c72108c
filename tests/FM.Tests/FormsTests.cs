/*
 * Checks the searchable list view model and the form pages built on it. RowList supplies the match
 * rule and the three sort keys for Row, and OnlyFloor is an extra filter. Rows gives the same
 * three rows in a known order, so each test can read the visible order as a comma list through
 * Names. One test drives an app view model by reflection, and the last builds a TablePage and taps
 * a row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Controls.Form;
using Common.ViewModels;
using Common.Views;
using Xamarin.Forms;
using Xunit;

namespace FM.Tests
{
    public class FormsTests
    {
        public FormsTests()
        {
            Forms.Init(null, null);
        }

        class Row
        {
            public string Name;
            public int Floor;
            public DateTime Changed;
        }

        class RowList : ViewModelSearchable<Row>
        {
            // No search typed is a null search, as the app's lists read it.
            protected override bool IncludeItem(string searchString, Row item) => searchString == null || item.Name.Contains(searchString);
            protected override string GetOrderByString(Row item) => item.Name;
            protected override int GetOrderByInteger(Row item) => item.Floor;
            protected override DateTime? GetOrderByDate(Row item) => item.Changed;
        }

        class OnlyFloor : IItemFilter<Row>
        {
            public int Floor;
            public string SearchText { get; set; }
            public bool IncludeItem(Row item) => item.Floor == Floor;
            public bool IsFiltering(bool excludeFolder = false) => true;
            public SortType GetSortOrder() => SortType.None;
            /// <summary>
            /// Clone keeps Floor, so a copied filter still keeps only that floor.
            /// </summary>
            public IItemFilter<Row> Clone() => new OnlyFloor { Floor = Floor };
        }

        /// <summary>
        /// Listed as boiler, alarm, cable with floors 2, 3 and 1. Boiler has the newest Changed
        /// value and alarm the oldest.
        /// </summary>
        static RowList Rows() => new RowList
        {
            Items = new System.Collections.ObjectModel.ObservableCollection<Row>
            {
                new Row { Name = "boiler", Floor = 2, Changed = new DateTime(2024, 1, 3) },
                new Row { Name = "alarm", Floor = 3, Changed = new DateTime(2024, 1, 1) },
                new Row { Name = "cable", Floor = 1, Changed = new DateTime(2024, 1, 2) },
            }
        };

        static string Names(RowList list) => string.Join(",", list.SearchedItems.Cast<Row>().Select(r => r.Name));

        [Fact]
        public void SearchKeepsItemsTheSubclassAndTheFilterIncludeAndFollowsNewItems()
        {
            var list = Rows();

            // Only alarm and cable contain "a", and the filter then keeps cable alone, on floor 1.
            // Lamp, added afterwards through UngroupedItems, shows without another search because
            // it passes both the search and the filter.
            list.PerformSearch("a");
            var searched = Names(list);
            list.Filter = new OnlyFloor { Floor = 1 };
            var filtered = Names(list);
            list.UngroupedItems.Add(new Row { Name = "lamp", Floor = 1 });

            Assert.Equal(("alarm,cable", "cable", "cable,lamp"), (searched, filtered, Names(list)));
        }

        [Fact]
        public void OrderFollowsTheKeyOfOrderByAndTheDirection()
        {
            var list = Rows();
            var given = Names(list);

            // Traced: by name gives alarm, boiler, cable, and descending reverses that. By floor
            // descending gives alarm (3), boiler (2), cable (1).
            list.OrderBy = SortType.Alphabetically;
            var byName = Names(list);
            list.OrderDirection = SortDirection.Descending;
            var byNameDown = Names(list);
            list.OrderBy = SortType.FloorNumber;
            var byFloorDown = Names(list);
            list.OrderDirection = SortDirection.Ascending;
            // ModifiedDateDesc puts the newest first, giving boiler, cable, alarm, even though the
            // direction was set back to Ascending just before.
            list.OrderBy = SortType.ModifiedDateDesc;

            Assert.Equal(
                ("boiler,alarm,cable", "alarm,boiler,cable", "cable,boiler,alarm", "alarm,boiler,cable", "boiler,cable,alarm"),
                (given, byName, byNameDown, byFloorDown, Names(list)));
        }

        [Fact]
        public void MissingRequiredFieldIsReportedAndNothingIsSent()
        {
            // Through the app's own action view model (by name, as its host page, EditWorkOrderActionPage,
            // is not in the build yet): no employee chosen means "Employee" is missing and nothing is sent.
            var type = Type.GetType("FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction.AssignToEmployeeViewModel, FMApp", true);
            var viewModel = Activator.CreateInstance(type, new FM.Service.WorkOrderMobile());
            List<string> missing = null;
            var sent = false;
            type.GetEvent("MissingFieldsHandler").AddEventHandler(viewModel, new EventHandler<List<string>>((sender, fields) => missing = fields));
            type.GetEvent("SendHandler").AddEventHandler(viewModel, new EventHandler((sender, e) => sent = true));

            // Send with no employee chosen must raise MissingFieldsHandler with only the
            // translated Employee label, and must never raise SendHandler.
            type.GetMethod("Send").Invoke(viewModel, null);

            Assert.Equal((global::Common.Utilities.Language.Translate("Employee"), false), (string.Join(", ", missing), sent));
        }

        class Menu : TablePage
        {
            public int HelpClicks;
            /// <summary>
            /// Exposes the protected Table so the test can walk its rows.
            /// </summary>
            public FormView Form => Table;

            protected override List<FormSection> GetListItems() => new List<FormSection>
            {
                new FormSection
                {
                    Title = "Info",
                    Children = new List<FormEntry>
                    {
                        new NavigateFormEntry("Version", "1.2"),
                        new NavigateFormEntry { Label = "Help", Clicked = () => HelpClicks++ },
                        new NavigateFormEntry { Label = "Hidden", Visible = false },
                    }
                }
            };
        }

        [Fact]
        public void TablePageShowsItsShownEntriesAndATapRunsClicked()
        {
            var page = new Menu();
            page.SendAppearing();
            var section = page.Form.Root.Single();
            // Each cell is a ViewCell holding a StackLayout of Labels, and joining their texts
            // with spaces gives "Version 1.2 >" for the first row. "Help  >" has two spaces
            // because its entry was given no value, and Hidden has no row at all.
            var texts = string.Join("|", section.Select(cell => string.Join(" ", ((StackLayout)((ViewCell)cell).View).Children.OfType<Label>().Select(l => l.Text))));

            ((ITableViewController)page.Form).Model.RowSelected(0, 1);

            Assert.Equal(("Version 1.2 >|Help  >", 1), (texts, page.HelpClicks));
        }
    }
}
