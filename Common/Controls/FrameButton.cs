/*
 * Builds an image button drawn as a frame around one image held in a stack. A tap anywhere on the
 * frame reaches OnTapped through a TapGestureRecognizer. OnTapped ignores the tap while the button
 * is disabled; otherwise it raises ButtonClicked first and then runs ButtonCommand if that command
 * can execute. The Image and Orientation properties forward their changes straight to the inner
 * image and stack. Changes to DoOpacityHighlighting and IsEnabled both go through UpdateOpacity.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>
    /// An image button drawn as a frame: a tap raises ButtonClicked and runs ButtonCommand.
    /// </summary>
    public class FrameButton : Frame
    {
        /// <summary>
        /// A null or empty name clears the image; any other name is loaded as a file source.
        /// </summary>
        public static readonly BindableProperty ImageProperty = BindableProperty.Create(nameof(Image), typeof(string), typeof(FrameButton), null,
            propertyChanged: (b, o, n) => ((FrameButton)b).image.Source = string.IsNullOrEmpty((string)n) ? null : ImageSource.FromFile((string)n));

        /// <summary>The colour the image is tinted with by the platform renderer.</summary>
        public static readonly BindableProperty TintColorProperty = BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(FrameButton), Color.Default);

        /// <summary>
        /// Executed with a null parameter, after ButtonClicked has been raised.
        /// </summary>
        public static readonly BindableProperty ButtonCommandProperty = BindableProperty.Create(nameof(ButtonCommand), typeof(ICommand), typeof(FrameButton), null);

        /// <summary>When set, a disabled button is shown half transparent.</summary>
        public static readonly BindableProperty DoOpacityHighlightingProperty = BindableProperty.Create(nameof(DoOpacityHighlighting), typeof(bool), typeof(FrameButton), false,
            propertyChanged: (b, o, n) => ((FrameButton)b).UpdateOpacity());

        /// <summary>
        /// Each change is copied to the inner stack; the default matches the stack's own vertical
        /// layout.
        /// </summary>
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(FrameButton), StackOrientation.Vertical,
            propertyChanged: (b, o, n) => ((FrameButton)b).stack.Orientation = (StackOrientation)n);

        public event EventHandler ButtonClicked;

        /// <summary>
        /// Created together with the object, so the ImageProperty callback can always reach it.
        /// </summary>
        readonly Image image = new Image { Aspect = Aspect.AspectFit };
        /// <summary>
        /// Assigned in the constructor; the OrientationProperty callback writes to it.
        /// </summary>
        readonly StackLayout stack;

        public FrameButton()
        {
            HasShadow = false;
            Padding = new Thickness(5);
            stack = new StackLayout { Spacing = 0, Children = { image } };
            Content = stack;
            // The recognizer sits on the frame, so taps on the padding count as well as taps on
            // the image.
            var tap = new TapGestureRecognizer();
            tap.Tapped += (sender, e) => OnTapped();
            GestureRecognizers.Add(tap);
        }

        public string Image
        {
            get => (string)GetValue(ImageProperty);
            set => SetValue(ImageProperty, value);
        }

        public Color TintColor
        {
            get => (Color)GetValue(TintColorProperty);
            set => SetValue(TintColorProperty, value);
        }

        public ICommand ButtonCommand
        {
            get => (ICommand)GetValue(ButtonCommandProperty);
            set => SetValue(ButtonCommandProperty, value);
        }

        public bool DoOpacityHighlighting
        {
            get => (bool)GetValue(DoOpacityHighlightingProperty);
            set => SetValue(DoOpacityHighlightingProperty, value);
        }

        public StackOrientation Orientation
        {
            get => (StackOrientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        /// <summary>Sets the space between the frame and its image.</summary>
        public void SetPadding(int padding)
        {
            // Sets the image's margin, which adds to the frame's own padding; e.g. SetPadding(4)
            // leaves 4 inside the default 5.
            image.Margin = new Thickness(padding);
        }

        void OnTapped()
        {
            // Keeps a disabled button from raising the event or running the command.
            if (!IsEnabled)
                return;
            ButtonClicked?.Invoke(this, EventArgs.Empty);
            // Comparing with true also covers a null command, which is then skipped.
            if (ButtonCommand?.CanExecute(null) == true)
                ButtonCommand.Execute(null);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Refreshes the dimmed look whenever IsEnabled changes.
            if (propertyName == IsEnabledProperty.PropertyName)
                UpdateOpacity();
        }

        void UpdateOpacity()
        {
            // With highlighting off, Opacity is left untouched, so switching highlighting off
            // while disabled keeps the 0.5 already set.
            if (DoOpacityHighlighting)
                Opacity = IsEnabled ? 1 : 0.5;
        }
    }

    /// <summary>The round white button that floats over a drawing.</summary>
    public class DrawingFrameButton : FrameButton
    {
        /// <summary>
        /// A corner radius of 20 on a 40 by 40 frame makes the button round; a padding of 8
        /// replaces the base padding of 5.
        /// </summary>
        public DrawingFrameButton()
        {
            BackgroundColor = Color.White;
            HasShadow = true;
            CornerRadius = 20;
            WidthRequest = 40;
            HeightRequest = 40;
            Padding = new Thickness(8);
        }
    }
}
