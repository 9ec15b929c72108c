#pragma warning disable 1591
// The generated part of Resource (as aapt would write it): the ids of the resources under Resources/.
// src/Resource.cs holds the rest.

[assembly: global::Android.Runtime.ResourceDesignerAttribute("FMApp.Droid.Resource", IsApplication = true)]

namespace FMApp.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            // aapt resource value: 0x7f020000
            public const int ic_launcher = 2130837504;

            static Drawable()
            {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Drawable()
            {
            }
        }

        public partial class Layout
        {
            // aapt resource value: 0x7f030000
            public const int new_toolbar = 2130903040;

            // aapt resource value: 0x7f030001
            public const int tab_layout = 2130903041;

            static Layout()
            {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Layout()
            {
            }
        }

        public partial class Style
        {
            // aapt resource value: 0x7f060000
            public const int Theme_CalbedexFMTheme = 2131099648;

            // aapt resource value: 0x7f060001
            public const int Theme_Splash = 2131099649;
        }
    }
}
#pragma warning restore 1591
