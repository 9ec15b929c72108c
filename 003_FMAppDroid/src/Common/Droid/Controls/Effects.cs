/*
 * Four Android platform effects for Xamarin.Forms elements, each changing the native view when
 * attached and undoing that change when detached. Three act only when the native control is a
 * TextView and leave any other control untouched. BGColorEffect sets the background of any control
 * and paints it again whenever the element's BackgroundColor changes.
 */
using System.ComponentModel;
using Android.Graphics;
using Android.Text;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Common.Droid.Controls
{
    /// <summary>Underlines the text of a label or button.</summary>
    public class UnderlineEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            // Bitwise OR adds the underline flag and keeps any other paint flags already set.
            if (Control is TextView text)
                text.PaintFlags |= PaintFlags.UnderlineText;
        }

        protected override void OnDetached()
        {
            if (Control is TextView text)
                text.PaintFlags &= ~PaintFlags.UnderlineText;
        }
    }

    /// <summary>Underlined text with the letters spaced out.</summary>
    public class ULSpacingEffect : PlatformEffect
    {
        /// <summary>
        /// Android measures letter spacing in ems, so 0.1 adds a tenth of the text size between
        /// letters.
        /// </summary>
        const float Spacing = 0.1f;

        protected override void OnAttached()
        {
            if (Control is TextView text)
            {
                text.PaintFlags |= PaintFlags.UnderlineText;
                text.LetterSpacing = Spacing;
            }
        }

        protected override void OnDetached()
        {
            if (Control is TextView text)
            {
                text.PaintFlags &= ~PaintFlags.UnderlineText;
                // Spacing goes back to 0, not to whatever value the view had before.
                text.LetterSpacing = 0;
            }
        }
    }

    /// <summary>Paints the native view with the element's BackgroundColor, following its changes.</summary>
    public class BGColorEffect : PlatformEffect
    {
        protected override void OnAttached() => Apply();

        /// <summary>
        /// Detaching leaves the view transparent, not the color it had before the effect was
        /// attached.
        /// </summary>
        protected override void OnDetached() => Control?.SetBackgroundColor(Android.Graphics.Color.Transparent);

        protected override void OnElementPropertyChanged(PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(args);
            // Only BackgroundColor changes paint again; every change still passes through the base
            // call first.
            if (args.PropertyName == VisualElement.BackgroundColorProperty.PropertyName)
                Apply();
        }

        void Apply()
        {
            // Only a VisualElement has a BackgroundColor; with no native control, nothing is
            // painted.
            if (Element is VisualElement visual)
                Control?.SetBackgroundColor(visual.BackgroundColor.ToAndroid());
        }
    }

    /// <summary>Keeps text on one line, cut with an ellipsis at the line end.</summary>
    public class LEEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            if (Control is TextView text)
            {
                text.SetMaxLines(1);
                text.Ellipsize = TextUtils.TruncateAt.End;
            }
        }

        protected override void OnDetached()
        {
            if (Control is TextView text)
            {
                // Detaching lifts the limit with int.MaxValue lines and turns truncation off.
                text.SetMaxLines(int.MaxValue);
                text.Ellipsize = TextUtils.TruncateAt.None;
            }
        }
    }
}
