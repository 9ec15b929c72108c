/*
 * Builds a shadowed callout of title, subtitle, item rows, icon buttons and primary button, and
 * positions it over a view with translations. Every display property is stored in a name-keyed
 * dictionary, and each set, each Add and each new Items list calls Update, which rewrites all the
 * child views from the stored values. A page sets the texts and items, then calls ComputeSize with
 * the view size and the tapped point; the two-argument ComputeSize repeats that for the last
 * point, for instance after a resize. Taps on item text raise ItemSelected, and Close hides the
 * callout and drops every ItemSelected handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>
    /// The bubble shown at a tapped point of a drawing or map: a title (tappable for info), a
    /// subtitle, the registrations near the point, a row of icon buttons and a primary button.
    /// </summary>
    public class DrawingCallout : ContentView
    {
        /// <summary>Space kept between the callout and the edges of the view.</summary>
        public Thickness FrameMargin = new Thickness(10);

        /// <summary>
        /// Widest the callout may be, in device-independent units.
        /// </summary>
        const int MaxWidth = 320;
        /// <summary>
        /// Height given to each line in ComputeSize: the title, the subtitle, the controls line and
        /// each item row.
        /// </summary>
        const int RowHeight = 44;

        readonly Label title = new Label { FontAttributes = FontAttributes.Bold };
        readonly Label subtitle = new Label();
        readonly Image titleIcon = new Image { WidthRequest = 20, HeightRequest = 20 };
        readonly StackLayout rows = new StackLayout();
        readonly StackLayout buttons = new StackLayout { Orientation = StackOrientation.Horizontal };
        readonly Button primary = new Button();
        List<DrawingCalloutItem> items = new List<DrawingCalloutItem>();
        /// <summary>
        /// The point of the last ComputeSize call, reused by the two-argument overload.
        /// </summary>
        int anchorX, anchorY;

        public DrawingCallout()
        {
            var titleTap = new TapGestureRecognizer();
            titleTap.Tapped += (sender, e) =>
            {
                // The title only acts while ShowInfoButton is true and the command exists and can
                // execute; otherwise a tap does nothing.
                if (ShowInfoButton && (TitleCommand?.CanExecute(null) ?? false))
                {
                    TitleCommand.Execute(null);
                }
            };
            title.GestureRecognizers.Add(titleTap);
            primary.Clicked += (sender, e) => PrimaryButtonCommand?.Execute(null);
            Content = new Frame
            {
                Padding = 8,
                HasShadow = true,
                Content = new StackLayout
                {
                    Children =
                    {
                        new StackLayout { Orientation = StackOrientation.Horizontal, Children = { titleIcon, title } },
                        subtitle,
                        rows,
                        buttons,
                        primary
                    }
                }
            };
            // The title opens its object's information unless a page says there is none.
            ShowInfoButton = true;
        }

        public event EventHandler<DrawingCalloutItem> ItemSelected;

        public ICommand TitleCommand { get; set; }
        public ICommand PrimaryButtonCommand { get; set; }

        /// <summary>Shows "…" as the title until the title text arrives.</summary>
        public bool UsePhantomLabel { get => Get<bool>(); set => Set(value); }
        public bool ShowPrimaryButton { get => Get<bool>(); set => Set(value); }
        public bool ShowInfoButton { get => Get<bool>(); set => Set(value); }
        public string PrimaryButtonText { get => Get<string>(); set => Set(value); }
        public string PrimaryButtonIcon { get => Get<string>(); set => Set(value); }
        public string TitleText { get => Get<string>(); set => Set(value); }
        public string SubtitleText { get => Get<string>(); set => Set(value); }
        public string TitleIcon { get => Get<string>(); set => Set(value); }

        public List<DrawingCalloutItem> Items
        {
            get => items;
            set
            {
                // A null list becomes an empty one, so items is never null and HasControls can
                // read its Count. Rows are built once here; changes made later to the same list
                // show only after Items is set again.
                items = value ?? new List<DrawingCalloutItem>();
                rows.Children.Clear();
                foreach (var item in items)
                {
                    rows.Children.Add(Row(item));
                }
                Update();
            }
        }

        /// <summary>True when the callout has more than its title: rows, buttons or the primary button.</summary>
        public bool HasControls => items.Count > 0 || buttons.Children.Count > 0 || ShowPrimaryButton;

        public void Add(DrawingCalloutButton button)
        {
            buttons.Children.Add(button);
            Update();
        }

        /// <summary>
        /// Sizes the callout for a view of width by height and places it at the anchor (x, y):
        /// above the anchor when there is room, else below it, and kept inside the margins.
        /// </summary>
        public void ComputeSize(int width, int height, int x, int y, bool hasControls)
        {
            anchorX = x;
            anchorY = y;
            var calloutWidth = Math.Min(MaxWidth, width - FrameMargin.Left - FrameMargin.Right);
            // Counts lines times RowHeight: with a subtitle, controls and two items, 44 * (1 + 1 +
            // 1 + 2) = 220.
            var calloutHeight = RowHeight * (1 + (SubtitleText != null ? 1 : 0) + (hasControls ? 1 + items.Count : 0));
            WidthRequest = calloutWidth;
            HeightRequest = calloutHeight;
            HorizontalOptions = LayoutOptions.Start;
            VerticalOptions = LayoutOptions.Start;
            // Centres on the anchor, then clamps into the margins: for a 400-wide view with
            // margins of 10 the width is min(320, 380) = 320, and x = 50 gives 50 - 160 = -110,
            // held at the left margin 10.
            TranslationX = Math.Max(FrameMargin.Left, Math.Min(x - calloutWidth / 2, width - FrameMargin.Right - calloutWidth));
            var above = y - calloutHeight - RowHeight / 2;
            // Half a row of gap keeps the callout off the point: y = 300 with height 220 gives 300
            // - 220 - 22 = 58, above; y = 100 gives -142, under the top margin, so it goes to 122
            // below unless that would cross the bottom margin.
            TranslationY = above >= FrameMargin.Top ? above : Math.Min(y + RowHeight / 2, height - FrameMargin.Bottom - calloutHeight);
        }

        /// <summary>Sizes the callout again at its last anchor.</summary>
        public void ComputeSize(int width, int height)
        {
            ComputeSize(width, height, anchorX, anchorY, HasControls);
        }

        public void Close()
        {
            IsVisible = false;
            // Removes all handlers, so anything that wants item taps after the callout opens again
            // has to subscribe again.
            ItemSelected = null;
        }

        View Row(DrawingCalloutItem item)
        {
            // With a Detail the label has two lines, Text then Detail.
            var text = new Label { Text = item.Detail == null ? item.Text : $"{item.Text}\n{item.Detail}" };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (sender, e) => ItemSelected?.Invoke(this, item);
            text.GestureRecognizers.Add(tap);
            var row = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { new Image { Source = item.Image, WidthRequest = 12 }, text } };
            // Action buttons run their own commands and do not raise ItemSelected.
            foreach (var action in item.Actions)
            {
                var button = new Button { Text = action.Text, ImageSource = action.IconImageSource, Command = action.Command };
                row.Children.Add(button);
            }
            return row;
        }

        /// <summary>
        /// Backing store of the display properties, keyed by property name through
        /// CallerMemberName.
        /// </summary>
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>
        /// A property never set reads as its default, false or null. The cast holds because each
        /// key is written only by its own property's setter.
        /// </summary>
        T Get<T>([System.Runtime.CompilerServices.CallerMemberName] string name = null) => values.TryGetValue(name, out var value) ? (T)value : default(T);

        void Set(object value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // Every set refreshes the whole callout at once; there is no batching.
            values[name] = value;
            Update();
        }

        void Update()
        {
            // The placeholder "…" shows only while TitleText is null or empty and UsePhantomLabel
            // is on.
            title.Text = string.IsNullOrEmpty(TitleText) && UsePhantomLabel ? "…" : TitleText;
            // With ShowInfoButton off the title icon is cleared, in step with the title tap being
            // ignored.
            titleIcon.Source = ShowInfoButton ? TitleIcon : null;
            subtitle.Text = SubtitleText;
            subtitle.IsVisible = !string.IsNullOrEmpty(SubtitleText);
            primary.Text = PrimaryButtonText;
            primary.ImageSource = string.IsNullOrEmpty(PrimaryButtonIcon) ? null : PrimaryButtonIcon;
            primary.IsVisible = ShowPrimaryButton;
            // The icon-button row stays hidden while no DrawingCalloutButton has been added.
            buttons.IsVisible = buttons.Children.Count > 0;
        }
    }
}
