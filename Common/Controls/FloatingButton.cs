/*
 * Shows a formatted label in a rounded white frame centred horizontally, and runs TapCommand on a
 * tap with a point rather than null as its parameter. FormattedText is copied into the label
 * whenever it changes.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>
    /// A rounded label floating over a page (e.g. the selected drawing's breadcrumb); a tap runs
    /// TapCommand.
    /// </summary>
    public class FloatingButton : Frame
    {
        public static readonly BindableProperty FormattedTextProperty = BindableProperty.Create(nameof(FormattedText), typeof(FormattedString), typeof(FloatingButton), null,
            propertyChanged: (b, o, n) => ((FloatingButton)b).label.FormattedText = (FormattedString)n);

        public static readonly BindableProperty TapCommandProperty = BindableProperty.Create(nameof(TapCommand), typeof(ICommand), typeof(FloatingButton), null);

        readonly Label label = new Label { HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation };

        public FloatingButton()
        {
            BackgroundColor = Color.White;
            CornerRadius = 20;
            HasShadow = true;
            Padding = new Thickness(15, 10);
            HorizontalOptions = LayoutOptions.Center;
            Content = label;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (sender, e) =>
            {
                // The command is given the button's anchor: the middle of its top edge.
                var anchor = new Point(X + Width / 2, Y);
                // CanExecute receives the same point as Execute, and a disabled button runs
                // nothing.
                if (IsEnabled && TapCommand?.CanExecute(anchor) == true)
                    TapCommand.Execute(anchor);
            };
            GestureRecognizers.Add(tap);
        }

        public FormattedString FormattedText
        {
            get => (FormattedString)GetValue(FormattedTextProperty);
            set => SetValue(FormattedTextProperty, value);
        }

        public ICommand TapCommand
        {
            get => (ICommand)GetValue(TapCommandProperty);
            set => SetValue(TapCommandProperty, value);
        }
    }
}
