// Stand-in for Android.Views (Android API): View, ViewGroup, the activity's Window and its features.
using System;

namespace Android.Views
{
    public class View
    {
        public Android.Graphics.Color Background { get; private set; }

        public void SetBackgroundColor(Android.Graphics.Color color) => Background = color;
    }

    public class ViewGroup : View
    {
    }

    public enum WindowFeatures
    {
        OptionsPanel = 0,
        NoTitle = 1,
        ActionBar = 8,
        ActionBarOverlay = 9
    }

    public sealed class Window
    {
        /// <summary>Set once the activity has put its content (the Xamarin.Forms application) in the window.</summary>
        internal bool HasContent { get; set; }

        /// <summary>True when the feature is one this window supports; features must be asked for before content.</summary>
        public bool RequestFeature(WindowFeatures featureId)
        {
            if (HasContent)
                throw new InvalidOperationException("requestFeature() must be called before adding content");
            return Enum.IsDefined(typeof(WindowFeatures), featureId);
        }
    }
}
