/*
 * Shapes an ImageButton into a round floating button whose background follows NormalColor and
 * switches to RippleColor while pressed. Size picks the diameter, and UpdateSize makes width and
 * height equal with a corner radius of half, so the button is drawn as a circle.
 */
using Xamarin.Forms;

namespace Common.Controls.FAB
{
    public enum FabSize
    {
        Normal,
        Mini
    }

    /// <summary>
    /// A round action button floating over a page's content: Source is its icon, NormalColor its
    /// colour, RippleColor the colour of a press, Size its diameter (56 or 40).
    /// </summary>
    public class FloatingActionButton : ImageButton
    {
        public static readonly BindableProperty NormalColorProperty = BindableProperty.Create(nameof(NormalColor), typeof(Color), typeof(FloatingActionButton), Color.Accent,
            propertyChanged: (b, o, n) => ((FloatingActionButton)b).BackgroundColor = (Color)n);

        public static readonly BindableProperty RippleColorProperty = BindableProperty.Create(nameof(RippleColor), typeof(Color), typeof(FloatingActionButton), Color.Gray);

        public static readonly BindableProperty SizeProperty = BindableProperty.Create(nameof(Size), typeof(FabSize), typeof(FloatingActionButton), FabSize.Normal,
            propertyChanged: (b, o, n) => ((FloatingActionButton)b).UpdateSize());

        public FloatingActionButton()
        {
            // Property-changed callbacks do not run for a default value, so the constructor
            // applies the default colour and size itself.
            BackgroundColor = NormalColor;
            // The padding of 16 on each side leaves 24 of a 56 diameter for the icon, and 8 of 40
            // for the mini size.
            Padding = new Thickness(16);
            Pressed += (sender, e) => BackgroundColor = RippleColor;
            // Release restores the current NormalColor; a NormalColor change during a press
            // applies at once through its callback.
            Released += (sender, e) => BackgroundColor = NormalColor;
            UpdateSize();
        }

        public Color NormalColor
        {
            get => (Color)GetValue(NormalColorProperty);
            set => SetValue(NormalColorProperty, value);
        }

        public Color RippleColor
        {
            get => (Color)GetValue(RippleColorProperty);
            set => SetValue(RippleColorProperty, value);
        }

        public FabSize Size
        {
            get => (FabSize)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }

        void UpdateSize()
        {
            var diameter = Size == FabSize.Mini ? 40 : 56;
            WidthRequest = HeightRequest = diameter;
            // Normal gives 56 with radius 28, Mini gives 40 with radius 20.
            CornerRadius = diameter / 2;
        }
    }
}
