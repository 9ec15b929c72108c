// Stand-in for Xamarin.Forms.ExportRendererAttribute of Xamarin.Forms.Platform.Android: a head names the renderer
// that draws a view of the app; the text screen makes it for the view (TextScreen.RendererOf).
using System;

namespace Xamarin.Forms
{
    /// <summary>As in Xamarin.Forms, the first type is the view and the second its renderer.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}
