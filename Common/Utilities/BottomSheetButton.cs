/*
 * A tappable row showing a 24-unit icon beside a 16-point black label. Change callbacks push Text
 * and ImageSource straight into the child Label and Image, while TintColor and IsSecondary are
 * only stored for others to read. One tap recognizer raises Clicked and then runs the bound
 * command.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace Common.Utilities
{
    /// <summary>
    /// One action of a Common.Controls.BottomSheet: a tinted icon and a text. A tap raises Clicked
    /// and runs ButtonCommand. Secondary actions are listed after the primary ones.
    /// </summary>
    public class BottomSheetButton : ContentView
    {
        /// <summary>
        /// There is no change callback: the command is read when a tap happens, so rebinding it
        /// takes effect on the next tap.
        /// </summary>
        public static readonly BindableProperty ButtonCommandProperty = BindableProperty.Create(nameof(ButtonCommand), typeof(ICommand), typeof(BottomSheetButton), null);

        /// <summary>
        /// The callback runs only when the value changes, so the default null never reaches the
        /// Image. The string is converted implicitly to a file image source.
        /// </summary>
        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(string), typeof(BottomSheetButton), null,
            propertyChanged: (b, o, n) => ((BottomSheetButton)b).image.Source = (string)n);

        /// <summary>
        /// This value is only stored; nothing in this class changes the layout or look because of
        /// it.
        /// </summary>
        public static readonly BindableProperty IsSecondaryProperty = BindableProperty.Create(nameof(IsSecondary), typeof(bool), typeof(BottomSheetButton), false);

        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(BottomSheetButton), null,
            propertyChanged: (b, o, n) => ((BottomSheetButton)b).label.Text = (string)n);

        /// <summary>The colour the platform renderer tints the icon with.</summary>
        public static readonly BindableProperty TintColorProperty = BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(BottomSheetButton), Color.Default);

        readonly Image image = new Image { WidthRequest = 24, HeightRequest = 24, VerticalOptions = LayoutOptions.Center };
        readonly Label label = new Label { FontSize = 16, TextColor = Color.Black, VerticalOptions = LayoutOptions.Center };

        public event EventHandler Clicked;

        public BottomSheetButton()
        {
            Padding = new Thickness(20, 12);
            Content = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 20, Children = { image, label } };
            var tap = new TapGestureRecognizer();
            // A disabled button ignores the tap, and neither Clicked nor the command runs.
            tap.Tapped += (sender, e) =>
            {
                if (!IsEnabled)
                    return;
                Clicked?.Invoke(this, EventArgs.Empty);
                // Clicked handlers run first. The command runs only if it is set and
                // CanExecute(null) returns true.
                if (ButtonCommand?.CanExecute(null) == true)
                    ButtonCommand.Execute(null);
            };
            GestureRecognizers.Add(tap);
        }

        public ICommand ButtonCommand
        {
            get => (ICommand)GetValue(ButtonCommandProperty);
            set => SetValue(ButtonCommandProperty, value);
        }

        /// <summary>The icon's image file name.</summary>
        public string ImageSource
        {
            get => (string)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        public bool IsSecondary
        {
            get => (bool)GetValue(IsSecondaryProperty);
            set => SetValue(IsSecondaryProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public Color TintColor
        {
            get => (Color)GetValue(TintColorProperty);
            set => SetValue(TintColorProperty, value);
        }
    }
}
