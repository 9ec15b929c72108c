// Stand-in for the platform side of the plugins the text screen serves: popups (Rg.Plugins.Popup), gesture
// views (MR.Gestures), the network state (Plugin.Connectivity) and renderer-backed library views.
using System.Collections.Generic;
using System.Linq;
using MR.Gestures;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;

namespace Xamarin.Forms.Platform.Android
{
    public sealed partial class TextScreen
    {
        static IReadOnlyList<PopupPage> PopupStack => PopupNavigation.Instance.PopupStack;

        // Back on a popup: the popup may keep itself open, else it is popped.
        static bool PopupBack()
        {
            var popup = PopupStack.LastOrDefault();
            if (popup == null)
                return false;
            if (!popup.SendBackButtonPressed())
                PopupNavigation.Instance.RemovePageAsync(popup);
            return true;
        }

        static bool HasGestureHandlers(Element element) => element is IGestureAwareElement gestures && gestures.HandlesTap;

        static bool Holdable(Element element) => element is IGestureAwareElement gestures && gestures.HandlesLongPress;

        static bool TapGestures(Element element, Point? at)
        {
            if (element is PopupPage popup)
            {
                popup.SendBackgroundClick();
                return true;
            }
            if (!(element is IGestureAwareElement gestures && gestures.HandlesTap))
                return false;
            var view = (VisualElement)element;
            gestures.RaiseTap(at ?? new Point(System.Math.Max(0, view.Width / 2), System.Math.Max(0, view.Height / 2)));
            return true;
        }

        // A long press reaches a gesture view that takes one, at the point or else the view's middle.
        static string HoldOn(Element element, Point? at)
        {
            if (!Holdable(element))
                return "";
            var view = (VisualElement)element;
            ((IGestureAwareElement)element).RaiseLongPress(at ?? new Point(System.Math.Max(0, view.Width / 2), System.Math.Max(0, view.Height / 2)));
            return null;
        }

        // Raises a library view's event as its renderer would: through the method the renderer calls (named,
        // or Raise<Event>) when the view has one, else through the event's delegate.
        static void RaiseEvent(Element element, string name, object args, string rendererMethod)
        {
            var type = element.GetType();
            var raise = type.GetMethod(rendererMethod, new[] { args.GetType() }) ?? type.GetMethod("Raise" + name, new[] { args.GetType() });
            if (raise != null)
            {
                raise.Invoke(element, new[] { args });
                return;
            }
            for (; type != null; type = type.BaseType)
            {
                var field = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (field != null)
                {
                    (field.GetValue(element) as System.Delegate)?.DynamicInvoke(element, args);
                    return;
                }
            }
        }
    }
}
