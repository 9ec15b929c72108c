/*
 * Checks the app's extended pages and controls without a device: page disposal on a pop and when a
 * navigation page leaves its tabs, tab selection and badges, the segmented control's change event,
 * and tree search. CountingPage counts DisposePage calls so each test can tell how often a page
 * was disposed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common.Controls;
using Common.Controls.Tree;
using Xamarin.Forms;
using Xunit;

namespace FM.Tests
{
    public class ControlsTests
    {
        public ControlsTests()
        {
            Forms.Init(null, null);
        }

        class CountingPage : ExtendedContentPage
        {
            public int Disposed;

            public override void DisposePage()
            {
                base.DisposePage();
                Disposed++;
            }
        }

        [Fact]
        public async Task PoppedPageIsDisposedOnceAndRaisesPopped()
        {
            var root = new CountingPage();
            var top = new CountingPage();
            var navigation = new ExtendedNavigationPage(root);
            var popped = 0;
            top.Popped += (sender, e) => popped++;
            await navigation.PushAsync(top, false);

            await navigation.PopAsync(false);

            // Only the popped page is disposed, once, and Popped fires once, while the root page
            // is left alive.
            Assert.Equal((1, 1, 0), (top.Disposed, popped, root.Disposed));
        }

        [Fact]
        public void DroppedNavigationPageDisposesItsWholeStack()
        {
            // A modal navigation page closing, or a tab being removed, takes its pages with it.
            var root = new CountingPage();
            var tabs = new ExtendedTabbedPage();
            var navigation = new ExtendedNavigationPage(root);
            tabs.Children.Add(navigation);

            // Clearing the tabs removes the navigation page, and that alone disposes the root page
            // inside it.
            tabs.Children.Clear();

            Assert.Equal(1, root.Disposed);
        }

        [Fact]
        public void TabSelectionFallsBackToDefaultTabAndBadgesIgnoreMissingTabs()
        {
            var tabs = new ExtendedTabbedPage { DefaultTabIndex = 1 };
            tabs.Children.Add(new ContentPage());
            tabs.Children.Add(new ContentPage());

            // Index 5 is out of range for two tabs, so CurrentTab falls back to DefaultTabIndex 1.
            // SetBadge on tab 7 is ignored without throwing, and a null badge clears the one set
            // on tab 0.
            tabs.SetCurrentPage(5);
            tabs.SetBadge(7, "3");
            tabs.SetBadge(0, "3");
            var badge = ExtendedTabbedPage.GetBadge(tabs.Children[0]);
            tabs.SetBadge(0, null);

            Assert.Equal((1, "3", null), (tabs.CurrentTab, badge, ExtendedTabbedPage.GetBadge(tabs.Children[0])));
        }

        [Fact]
        public void SegmentedControlRaisesValueChangedOnlyForANewKnownOption()
        {
            var control = new SegmentedControl
            {
                Children = new[] { new SegmentedControlOption("Drawing"), new SegmentedControlOption("List") }.ToList()
            };
            var changes = 0;
            control.ValueChanged += (sender, e) => changes++;

            // Three assignments give one ValueChanged and end on List, so the unknown ID is
            // neither stored nor reported.
            control.SelectedOptionID = "Drawing";
            control.SelectedOptionID = "Unknown";
            control.SelectedOptionID = "List";

            Assert.Equal((1, "List"), (changes, control.SelectedOptionID));
        }

        [Fact]
        public void TreeSearchShowsMatchesWithTheirAncestorsAndClearingRestoresTheTree()
        {
            var root = new TreeNode();
            var building = new TreeNode { Title = "Building A" };
            var floor = new TreeNode { Title = "Floor plan 1" };
            var other = new TreeNode { Title = "Section" };
            root.AddChild(building);
            root.AddChild(other);
            building.AddChild(floor);
            var tree = new TreeView { Root = root };

            // The search ignores case: PLAN 1 matches Floor plan 1, which is listed after its
            // ancestor Building A, while Section drops out. The empty search returns the list to
            // the root's children.
            root.PerformSearch("PLAN 1");
            var searched = tree.ItemsSource.GetList();
            root.PerformSearch("");

            Assert.Equal(new[] { building, floor }, searched);
            Assert.Equal(new[] { building, other }, tree.ItemsSource.GetList());
        }
    }
}
