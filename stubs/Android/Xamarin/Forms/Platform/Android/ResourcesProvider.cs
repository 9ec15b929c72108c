// Stand-in for Xamarin.Forms.Platform.Android's ResourcesProvider: the Device.Styles label styles, sized by the platform.
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    sealed class ResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            Add(resources, Device.Styles.TitleStyleKey, NamedSize.Large);
            Add(resources, Device.Styles.SubtitleStyleKey, NamedSize.Medium);
            Add(resources, Device.Styles.BodyStyleKey, NamedSize.Default);
            Add(resources, Device.Styles.CaptionStyleKey, NamedSize.Small);
            Add(resources, Device.Styles.ListItemTextStyleKey, NamedSize.Default);
            Add(resources, Device.Styles.ListItemDetailTextStyleKey, NamedSize.Small);
            return resources;
        }

        static void Add(ResourceDictionary resources, string key, NamedSize size)
        {
            var style = new Style(typeof(Label));
            // Only a font size from Device.GetNamedSize is set, whereas the platform's provider
            // reads the Android theme's text appearances.
            style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(size, typeof(Label)) });
            resources[key] = style;
        }
    }
}
