/*
 * Builds a form row that shows a label beside a read-only value and passes taps to an action the
 * caller supplies. CreateView assembles the row from the settings properties: an optional tinted
 * icon, then the label and value laid out by Orientation, then a text mark for CellAccessory. The
 * value label is bound to Value, so it follows later changes. The other settings are read only
 * while CreateView builds the view, so a change made afterwards does not show in a view that is
 * already built.
 */
using System;
using Common.Extensions;
using Xamarin.Forms;

namespace Common.Controls.Form
{
    /// <summary>
    /// A row that shows a label and a value and runs Clicked when tapped (usually to open a page
    /// where the value is chosen).
    /// </summary>
    public class NavigateFormEntry : FormEntry<string>
    {
        /// <summary>
        /// Chooses how CreateView arranges the label and value; Vertical and Stacked share one
        /// branch, and Horizontal falls to the switch's default branch.
        /// </summary>
        public enum CellOrientation
        {
            /// <summary>Label left, value right.</summary>
            Horizontal,
            /// <summary>Value below the label.</summary>
            Vertical,
            /// <summary>Label small above the value.</summary>
            Stacked,
            /// <summary>Label and value together at the left.</summary>
            Left
        }

        public Action Clicked { get; set; }
        /// <summary>
        /// CreateView turns this into a trailing text mark with CellExtensions.AccessoryText; a
        /// type that has no text adds no mark.
        /// </summary>
        public AccessoryType CellAccessory { get; set; } = AccessoryType.DisclosureIndicator;
        public CellOrientation Orientation { get; set; } = CellOrientation.Horizontal;
        /// <summary>
        /// Used directly as the image source; null or empty adds no icon at all.
        /// </summary>
        public string Image { get; set; }
        /// <summary>
        /// Color.Default leaves the icon untinted.
        /// </summary>
        public Color ImageTintColor { get; set; } = Color.Default;
        /// <summary>
        /// Color.Default keeps the colour CreateLabel gives the label.
        /// </summary>
        public Color LabelColor { get; set; } = Color.Default;

        /// <summary>Marks a row that may be left empty.</summary>
        public bool ShowOptionalText { get; set; }

        public NavigateFormEntry() : base()
        {
        }

        public NavigateFormEntry(object source, string propertyName, string allowEditProperty = null, string isRequiredProperty = null)
            : base(source, propertyName, allowEditProperty, isRequiredProperty)
        {
        }

        /// <summary>
        /// Sets Label and Value directly, for a fixed row that is not bound to a source object.
        /// </summary>
        public NavigateFormEntry(string label, string value) : base()
        {
            Label = label;
            Value = value;
        }

        /// <summary>
        /// The number is shown as its ToString text, so 42 shows as "42".
        /// </summary>
        public NavigateFormEntry(string label, int value) : this(label, value.ToString())
        {
        }

        /// <summary>
        /// Appends the translated word in brackets, e.g. a label "Email" becomes "Email
        /// (optional)".
        /// </summary>
        public override string DisplayLabel => ShowOptionalText ? base.DisplayLabel + " (" + T("optional") + ")" : base.DisplayLabel;

        protected override View CreateView()
        {
            var label = CreateLabel();
            if (LabelColor != Color.Default)
                label.TextColor = LabelColor;
            // BindingContext is the entry itself, so the binding below tracks this row's Value.
            var value = new Label { BindingContext = this, TextColor = Color.Gray, VerticalTextAlignment = TextAlignment.Center };
            value.SetBinding(Xamarin.Forms.Label.TextProperty, nameof(Value));

            // The outer row always runs left to right: icon, then the label and value, then the
            // accessory mark.
            var layout = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = new Thickness(15, 8) };
            if (!string.IsNullOrEmpty(Image))
            {
                var image = new Image { Source = Image, WidthRequest = 24, HeightRequest = 24 };
                if (ImageTintColor != Color.Default)
                    ImageExtensions.SetTintColor(image, ImageTintColor);
                layout.Children.Add(image);
            }
            switch (Orientation)
            {
                case CellOrientation.Vertical:
                case CellOrientation.Stacked:
                    // Stacked differs from Vertical only by the smaller label font.
                    if (Orientation == CellOrientation.Stacked)
                        label.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    // The inner stack puts the label above the value and takes up the row's spare
                    // width.
                    layout.Children.Add(new StackLayout { Spacing = 2, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { label, value } });
                    break;
                case CellOrientation.Left:
                    layout.Children.Add(label);
                    layout.Children.Add(value);
                    // This empty view expands to take the leftover width, which keeps the label
                    // and value packed at the left edge.
                    layout.Children.Add(new ContentView { HorizontalOptions = LayoutOptions.FillAndExpand });
                    break;
                default:
                    // The label expands and the value is right-aligned, so the value sits at the
                    // far end of the row.
                    label.HorizontalOptions = LayoutOptions.StartAndExpand;
                    value.HorizontalTextAlignment = TextAlignment.End;
                    layout.Children.Add(label);
                    layout.Children.Add(value);
                    break;
            }
            var accessory = CellExtensions.AccessoryText(CellAccessory);
            // AccessoryText returns an empty string for types without a mark, and then no label is
            // added.
            if (accessory.Length > 0)
                layout.Children.Add(new Label { Text = accessory, TextColor = Color.Gray, VerticalTextAlignment = TextAlignment.Center });
            // The lambda reads Clicked when the tap happens, so the action can be set or replaced
            // after the view exists; a null Clicked makes a tap do nothing.
            Cell.Tapped += (sender, e) => Clicked?.Invoke();
            return layout;
        }
    }
}
