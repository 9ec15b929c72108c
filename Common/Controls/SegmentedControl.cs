/*
 * Builds a row of buttons, one per option, of which exactly one is selected. Setting Children
 * rebuilds the buttons in the same order as the options; UpdateButtons relies on this, pairing
 * buttons[i] with children[i]. The selection lives in selectedOptionID. The SelectedOptionID
 * setter accepts only known IDs and raises ValueChanged on a real change. Replacing Children may
 * move the selection to the first option without raising ValueChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>
    /// The ID is fixed; Text is read only when Children is assigned, so a later change to Text does
    /// not reach the button.
    /// </summary>
    public class SegmentedControlOption
    {
        public SegmentedControlOption(string id)
        {
            ID = id;
        }

        public string ID { get; }

        public string Text { get; set; }
    }

    /// <summary>
    /// A row of options of which one is selected. Tapping an option, or setting SelectedOptionID
    /// to another option's ID, selects it and raises ValueChanged; an ID that is not one of the
    /// options is ignored.
    /// </summary>
    public class SegmentedControl : ContentView
    {
        /// <summary>
        /// Used for every border, for the fill of the selected button and for the text of the
        /// others.
        /// </summary>
        public static readonly BindableProperty TintColorProperty = BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(SegmentedControl), Color.Default,
            propertyChanged: (b, o, n) => ((SegmentedControl)b).UpdateButtons());

        readonly StackLayout row = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, Padding = new Thickness(10, 5) };
        readonly List<Button> buttons = new List<Button>();
        /// <summary>
        /// Never null; the setter swaps in an empty list for null.
        /// </summary>
        List<SegmentedControlOption> children = new List<SegmentedControlOption>();
        /// <summary>
        /// Null until options exist, and null again after an empty list is set.
        /// </summary>
        string selectedOptionID;

        public event EventHandler ValueChanged;

        public SegmentedControl()
        {
            Content = row;
        }

        public Color TintColor
        {
            get => (Color)GetValue(TintColorProperty);
            set => SetValue(TintColorProperty, value);
        }

        /// <summary>The options, in order; the first is selected when the selection is not among them.</summary>
        public new List<SegmentedControlOption> Children
        {
            get => children;
            set
            {
                // Assigning null or an empty list removes every button.
                children = value ?? new List<SegmentedControlOption>();
                row.Children.Clear();
                buttons.Clear();
                foreach (var option in children)
                {
                    var button = new Button { Text = option.Text, HorizontalOptions = LayoutOptions.FillAndExpand, BorderWidth = 1, CornerRadius = 0 };
                    // Each handler captures its own option. A tap goes through the
                    // SelectedOptionID setter, so the same checks and the same event apply to
                    // taps.
                    button.Clicked += (sender, e) => SelectedOptionID = option.ID;
                    buttons.Add(button);
                    row.Children.Add(button);
                }
                // E.g. with "b" selected and new options "x" and "y", the selection becomes "x",
                // silently.
                if (children.All(o => o.ID != selectedOptionID))
                    selectedOptionID = children.FirstOrDefault()?.ID;
                UpdateButtons();
            }
        }

        public string SelectedOptionID
        {
            get => selectedOptionID;
            set
            {
                // Re-selecting the current ID does nothing, and so does an ID that is not among
                // the options. This includes any ID set before Children is assigned.
                if (value == selectedOptionID || children.All(o => o.ID != value))
                    return;
                selectedOptionID = value;
                UpdateButtons();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        void UpdateButtons()
        {
            for (var i = 0; i < buttons.Count; i++)
            {
                var selected = children[i].ID == selectedOptionID;
                buttons[i].BorderColor = TintColor;
                buttons[i].BackgroundColor = selected ? TintColor : Color.Transparent;
                // The selected button takes the control's own BackgroundColor as its text colour.
                buttons[i].TextColor = selected ? BackgroundColor : TintColor;
                buttons[i].FontAttributes = selected ? FontAttributes.Bold : FontAttributes.None;
                // The selected option takes no taps.
                buttons[i].IsEnabled = !selected;
            }
        }
    }
}
