// Stand-in for the MR.Gestures package's gesture handling (no touch input exists here).
//
// How the text screen (stubs/Android) raises gestures: every gesture view (MR.Gestures.ContentView, Grid,
// Label, StackLayout and the app's subclasses) implements IGestureAwareElement:
//   HandlesTap / HandlesLongPress  - a handler or command is attached (the screen lists the view as tappable);
//   RaiseTap(Point at)             - a one-finger tap at `at` in view coordinates: Down, Up, Tapping, Tapped;
//   RaiseLongPress(Point at)       - a one-finger long press at `at`: Down, Up, LongPressed.
// For each gesture the event handlers run first, then the command (with the event args as its parameter,
// when CanExecute allows it), as in the package.
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace MR.Gestures
{
    public interface IGestureAwareElement
    {
        bool HandlesTap { get; }

        bool HandlesLongPress { get; }

        void RaiseTap(Point at);

        void RaiseLongPress(Point at);
    }

    /// <summary>The events and commands one gesture view carries; the views forward to it.</summary>
    internal sealed class GestureSource
    {
        internal static readonly BindableProperty DownCommandProperty = CommandProperty("DownCommand");
        internal static readonly BindableProperty UpCommandProperty = CommandProperty("UpCommand");
        internal static readonly BindableProperty TappingCommandProperty = CommandProperty("TappingCommand");
        internal static readonly BindableProperty TappedCommandProperty = CommandProperty("TappedCommand");
        internal static readonly BindableProperty LongPressedCommandProperty = CommandProperty("LongPressedCommand");

        internal EventHandler<DownUpEventArgs> Down;
        internal EventHandler<DownUpEventArgs> Up;
        internal EventHandler<TapEventArgs> Tapped;

        static BindableProperty CommandProperty(string name)
        {
            return BindableProperty.Create(name, typeof(ICommand), typeof(VisualElement));
        }

        internal bool HandlesTap(VisualElement view)
        {
            return Down != null || Up != null || Tapped != null || Has(view, DownCommandProperty) || Has(view, UpCommandProperty)
                || Has(view, TappingCommandProperty) || Has(view, TappedCommandProperty);
        }

        internal bool HandlesLongPress(VisualElement view)
        {
            return Has(view, LongPressedCommandProperty);
        }

        internal void RaiseTap(VisualElement view, Point at)
        {
            var touches = new[] { at };
            var position = ScreenBounds(view);
            RaiseDownUp(view, touches, position);
            var tap = new TapEventArgs(touches, position, false);
            Execute(view, TappingCommandProperty, tap);
            Tapped?.Invoke(view, tap);
            Execute(view, TappedCommandProperty, tap);
        }

        internal void RaiseLongPress(VisualElement view, Point at)
        {
            var touches = new[] { at };
            var position = ScreenBounds(view);
            RaiseDownUp(view, touches, position);
            Execute(view, LongPressedCommandProperty, new LongPressEventArgs(touches, position, false));
        }

        void RaiseDownUp(VisualElement view, Point[] touches, Rectangle position)
        {
            var down = new DownUpEventArgs(touches, position, false);
            Down?.Invoke(view, down);
            Execute(view, DownCommandProperty, down);
            var up = new DownUpEventArgs(touches, position, false);
            Up?.Invoke(view, up);
            Execute(view, UpCommandProperty, up);
        }

        static bool Has(VisualElement view, BindableProperty property)
        {
            return view.GetValue(property) != null;
        }

        static void Execute(VisualElement view, BindableProperty property, BaseGestureEventArgs args)
        {
            var command = (ICommand)view.GetValue(property);
            if (command != null && command.CanExecute(args))
                command.Execute(args);
        }

        /// <summary>The view's bounds in page coordinates: its offsets summed up the element tree.</summary>
        static Rectangle ScreenBounds(VisualElement view)
        {
            double x = 0, y = 0;
            for (Element e = view; e is VisualElement v; e = e.Parent)
            {
                x += v.X + v.TranslationX;
                y += v.Y + v.TranslationY;
            }
            return new Rectangle(x, y, view.Width, view.Height);
        }
    }
}
