/*
 * Provides a white, shadowed frame showing a bold filter text over an optional gray sub text, and
 * FilterBar, which adds a clear button beside the same texts. The bindable properties push their
 * new values straight into the labels, and both the frame tap and the clear button go through
 * Execute, which runs a command only when the control is enabled and the command allows it.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Common.Utilities;

namespace Common.Controls
{
    /// <summary>
    /// Shows the active filter (a text and a smaller sub text); a tap runs TapCommand.
    /// </summary>
    public class FilterButton : Frame
    {
        public static readonly BindableProperty FilterTextProperty = BindableProperty.Create(nameof(FilterText), typeof(string), typeof(FilterButton), null,
            propertyChanged: (b, o, n) => ((FilterButton)b).textLabel.Text = (string)n);

        public static readonly BindableProperty FilterSubTextProperty = BindableProperty.Create(nameof(FilterSubText), typeof(string), typeof(FilterButton), null,
            propertyChanged: (b, o, n) => ((FilterButton)b).UpdateSubText());

        public static readonly BindableProperty TapCommandProperty = BindableProperty.Create(nameof(TapCommand), typeof(ICommand), typeof(FilterButton), null);

        readonly Label textLabel = new Label { FontAttributes = FontAttributes.Bold, TextColor = Color.Black, LineBreakMode = LineBreakMode.TailTruncation };
        /// <summary>
        /// Hidden until a non-empty sub text is set, so a lone filter text takes the whole frame.
        /// </summary>
        readonly Label subTextLabel = new Label { FontSize = 12, TextColor = Color.Gray, LineBreakMode = LineBreakMode.TailTruncation, IsVisible = false };

        /// <summary>The two texts; FilterBar adds its clear button beside them.</summary>
        protected readonly StackLayout TextStack;

        public FilterButton()
        {
            BackgroundColor = Color.White;
            CornerRadius = 5;
            HasShadow = true;
            Padding = new Thickness(10, 5);
            // Built in the constructor rather than inline so that FilterBar can move the same
            // stack into its own layout.
            TextStack = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { textLabel, subTextLabel } };
            var tap = new TapGestureRecognizer();
            // The command is read at tap time, so rebinding TapCommand needs no rewiring.
            tap.Tapped += (sender, e) => Execute(TapCommand);
            GestureRecognizers.Add(tap);
            Content = TextStack;
        }

        public string FilterText
        {
            get => (string)GetValue(FilterTextProperty);
            set => SetValue(FilterTextProperty, value);
        }

        public string FilterSubText
        {
            get => (string)GetValue(FilterSubTextProperty);
            set => SetValue(FilterSubTextProperty, value);
        }

        public ICommand TapCommand
        {
            get => (ICommand)GetValue(TapCommandProperty);
            set => SetValue(TapCommandProperty, value);
        }

        protected void Execute(ICommand command)
        {
            // A null command, a disabled control or a command refusing a null parameter means
            // nothing runs; the command is always given null.
            if (IsEnabled && command?.CanExecute(null) == true)
                command.Execute(null);
        }

        void UpdateSubText()
        {
            subTextLabel.Text = FilterSubText;
            // Empty and null sub texts both hide the label.
            subTextLabel.IsVisible = !string.IsNullOrEmpty(FilterSubText);
        }
    }

    /// <summary>A FilterButton with a button that clears the filter (ClearCommand).</summary>
    public class FilterBar : FilterButton
    {
        public static readonly BindableProperty ClearCommandProperty = BindableProperty.Create(nameof(ClearCommand), typeof(ICommand), typeof(FilterBar), null);

        public FilterBar()
        {
            // FilterBar fills the width, unlike the base button.
            HorizontalOptions = LayoutOptions.FillAndExpand;
            var clearButton = new Button { Text = L.T("Clear"), BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.Center };
            clearButton.Clicked += (sender, e) => Execute(ClearCommand);
            // Runs after the base constructor and replaces its Content; TextStack keeps its
            // labels, and the tap recognizer stays on the frame.
            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { TextStack, clearButton }
            };
        }

        public ICommand ClearCommand
        {
            get => (ICommand)GetValue(ClearCommandProperty);
            set => SetValue(ClearCommandProperty, value);
        }
    }
}
