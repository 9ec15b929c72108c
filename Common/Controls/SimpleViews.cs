using System;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>The white rounded card a popup page shows its content in.</summary>
    public class PopupFrame : Frame
    {
        public PopupFrame()
        {
            BackgroundColor = Color.White;
            CornerRadius = 10;
            HasShadow = true;
            Padding = new Thickness(0);
            Margin = new Thickness(20, 60);
            IsClippedToBounds = true;
        }
    }

    /// <summary>
    /// A one-unit separator line: in a grid it fills its cell in one direction and asks for one
    /// unit in the other, so Auto rows and columns holding it stay one unit thick.
    /// </summary>
    public class Hairline : BoxView
    {
        public Hairline()
        {
            HeightRequest = 1;
            WidthRequest = 1;
            Color = Color.LightGray;
        }
    }

    /// <summary>A Label the platform renderer extends (link style); in Forms it is a plain Label.</summary>
    public class ExtendedLabel : Label
    {
    }

    /// <summary>An image-only button without border or background, e.g. the camera's torch switch.</summary>
    public class BorderlessImageButton : Button
    {
        public BorderlessImageButton()
        {
            BorderWidth = 0;
            BackgroundColor = Color.Transparent;
            Padding = new Thickness(0);
        }
    }

    /// <summary>The round shutter button of a camera page.</summary>
    public class CameraShutterButton : ImageButton
    {
        public CameraShutterButton()
        {
            Source = "CameraShutter.png";
            CornerRadius = 37;
            BorderColor = Color.White;
            BorderWidth = 4;
            Aspect = Aspect.AspectFit;
        }
    }

    /// <summary>
    /// An image loaded from a URL (or a file name) and kept in the image cache; ImageLoading is
    /// true while it loads.
    /// </summary>
    public class CachedImage : Image
    {
        public CachedImage(string url, bool cachingEnabled)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && !uri.IsFile)
                Source = new UriImageSource { Uri = uri, CachingEnabled = cachingEnabled, CacheValidity = TimeSpan.FromDays(30) };
            else if (!string.IsNullOrEmpty(url))
                Source = ImageSource.FromFile(url);
        }

        public bool ImageLoading => IsLoading;

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == IsLoadingProperty.PropertyName)
                OnPropertyChanged(nameof(ImageLoading));
        }
    }
}
