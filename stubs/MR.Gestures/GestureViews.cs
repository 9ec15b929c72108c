// Stand-in for the MR.Gestures package's gesture views: each is its Xamarin.Forms namesake plus the
// gesture events and commands the app uses. The text screen raises them through IGestureAwareElement
// (see IGestureAwareElement.cs).
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace MR.Gestures
{
    /// <summary>
    /// Gives four Xamarin.Forms views, ContentView, Grid, Label and StackLayout, the same gesture
    /// members by giving each instance its own GestureSource. The Down, Up and Tapped events pass
    /// their handlers on to it, and the command properties reuse its BindableProperty objects.
    /// HandlesTap, HandlesLongPress, RaiseTap and RaiseLongPress pass the view itself, because the
    /// command values are stored on the view and not on the GestureSource. Nothing here listens to
    /// touches, unlike MR.Gestures, whose views raise gestures from platform input. Here a gesture
    /// happens only when RaiseTap or RaiseLongPress is called.
    /// </summary>
    public class ContentView : Xamarin.Forms.ContentView, IGestureAwareElement
    {
        public static readonly BindableProperty DownCommandProperty = GestureSource.DownCommandProperty;
        public static readonly BindableProperty UpCommandProperty = GestureSource.UpCommandProperty;
        public static readonly BindableProperty TappingCommandProperty = GestureSource.TappingCommandProperty;
        public static readonly BindableProperty TappedCommandProperty = GestureSource.TappedCommandProperty;
        public static readonly BindableProperty LongPressedCommandProperty = GestureSource.LongPressedCommandProperty;

        readonly GestureSource gestures = new GestureSource();

        public event EventHandler<DownUpEventArgs> Down { add { gestures.Down += value; } remove { gestures.Down -= value; } }
        public event EventHandler<DownUpEventArgs> Up { add { gestures.Up += value; } remove { gestures.Up -= value; } }
        /// <summary>
        /// Only Down, Up and Tapped exist as events here, while MR.Gestures views also offer events
        /// such as Tapping and LongPressed to go with the commands declared below.
        /// </summary>
        public event EventHandler<TapEventArgs> Tapped { add { gestures.Tapped += value; } remove { gestures.Tapped -= value; } }

        public ICommand DownCommand { get { return (ICommand)GetValue(DownCommandProperty); } set { SetValue(DownCommandProperty, value); } }
        public ICommand UpCommand { get { return (ICommand)GetValue(UpCommandProperty); } set { SetValue(UpCommandProperty, value); } }
        public ICommand TappingCommand { get { return (ICommand)GetValue(TappingCommandProperty); } set { SetValue(TappingCommandProperty, value); } }
        public ICommand TappedCommand { get { return (ICommand)GetValue(TappedCommandProperty); } set { SetValue(TappedCommandProperty, value); } }
        public ICommand LongPressedCommand { get { return (ICommand)GetValue(LongPressedCommandProperty); } set { SetValue(LongPressedCommandProperty, value); } }

        public bool HandlesTap => gestures.HandlesTap(this);
        public bool HandlesLongPress => gestures.HandlesLongPress(this);
        public void RaiseTap(Point at) => gestures.RaiseTap(this, at);
        public void RaiseLongPress(Point at) => gestures.RaiseLongPress(this, at);
    }

    public class Grid : Xamarin.Forms.Grid, IGestureAwareElement
    {
        public static readonly BindableProperty DownCommandProperty = GestureSource.DownCommandProperty;
        public static readonly BindableProperty UpCommandProperty = GestureSource.UpCommandProperty;
        public static readonly BindableProperty TappingCommandProperty = GestureSource.TappingCommandProperty;
        public static readonly BindableProperty TappedCommandProperty = GestureSource.TappedCommandProperty;
        public static readonly BindableProperty LongPressedCommandProperty = GestureSource.LongPressedCommandProperty;

        readonly GestureSource gestures = new GestureSource();

        public event EventHandler<DownUpEventArgs> Down { add { gestures.Down += value; } remove { gestures.Down -= value; } }
        public event EventHandler<DownUpEventArgs> Up { add { gestures.Up += value; } remove { gestures.Up -= value; } }
        public event EventHandler<TapEventArgs> Tapped { add { gestures.Tapped += value; } remove { gestures.Tapped -= value; } }

        public ICommand DownCommand { get { return (ICommand)GetValue(DownCommandProperty); } set { SetValue(DownCommandProperty, value); } }
        public ICommand UpCommand { get { return (ICommand)GetValue(UpCommandProperty); } set { SetValue(UpCommandProperty, value); } }
        public ICommand TappingCommand { get { return (ICommand)GetValue(TappingCommandProperty); } set { SetValue(TappingCommandProperty, value); } }
        public ICommand TappedCommand { get { return (ICommand)GetValue(TappedCommandProperty); } set { SetValue(TappedCommandProperty, value); } }
        public ICommand LongPressedCommand { get { return (ICommand)GetValue(LongPressedCommandProperty); } set { SetValue(LongPressedCommandProperty, value); } }

        public bool HandlesTap => gestures.HandlesTap(this);
        public bool HandlesLongPress => gestures.HandlesLongPress(this);
        public void RaiseTap(Point at) => gestures.RaiseTap(this, at);
        public void RaiseLongPress(Point at) => gestures.RaiseLongPress(this, at);
    }

    public class Label : Xamarin.Forms.Label, IGestureAwareElement
    {
        public static readonly BindableProperty DownCommandProperty = GestureSource.DownCommandProperty;
        public static readonly BindableProperty UpCommandProperty = GestureSource.UpCommandProperty;
        public static readonly BindableProperty TappingCommandProperty = GestureSource.TappingCommandProperty;
        public static readonly BindableProperty TappedCommandProperty = GestureSource.TappedCommandProperty;
        public static readonly BindableProperty LongPressedCommandProperty = GestureSource.LongPressedCommandProperty;

        readonly GestureSource gestures = new GestureSource();

        public event EventHandler<DownUpEventArgs> Down { add { gestures.Down += value; } remove { gestures.Down -= value; } }
        public event EventHandler<DownUpEventArgs> Up { add { gestures.Up += value; } remove { gestures.Up -= value; } }
        public event EventHandler<TapEventArgs> Tapped { add { gestures.Tapped += value; } remove { gestures.Tapped -= value; } }

        public ICommand DownCommand { get { return (ICommand)GetValue(DownCommandProperty); } set { SetValue(DownCommandProperty, value); } }
        public ICommand UpCommand { get { return (ICommand)GetValue(UpCommandProperty); } set { SetValue(UpCommandProperty, value); } }
        public ICommand TappingCommand { get { return (ICommand)GetValue(TappingCommandProperty); } set { SetValue(TappingCommandProperty, value); } }
        public ICommand TappedCommand { get { return (ICommand)GetValue(TappedCommandProperty); } set { SetValue(TappedCommandProperty, value); } }
        public ICommand LongPressedCommand { get { return (ICommand)GetValue(LongPressedCommandProperty); } set { SetValue(LongPressedCommandProperty, value); } }

        public bool HandlesTap => gestures.HandlesTap(this);
        public bool HandlesLongPress => gestures.HandlesLongPress(this);
        public void RaiseTap(Point at) => gestures.RaiseTap(this, at);
        public void RaiseLongPress(Point at) => gestures.RaiseLongPress(this, at);
    }

    public class StackLayout : Xamarin.Forms.StackLayout, IGestureAwareElement
    {
        public static readonly BindableProperty DownCommandProperty = GestureSource.DownCommandProperty;
        public static readonly BindableProperty UpCommandProperty = GestureSource.UpCommandProperty;
        public static readonly BindableProperty TappingCommandProperty = GestureSource.TappingCommandProperty;
        public static readonly BindableProperty TappedCommandProperty = GestureSource.TappedCommandProperty;
        public static readonly BindableProperty LongPressedCommandProperty = GestureSource.LongPressedCommandProperty;

        readonly GestureSource gestures = new GestureSource();

        public event EventHandler<DownUpEventArgs> Down { add { gestures.Down += value; } remove { gestures.Down -= value; } }
        public event EventHandler<DownUpEventArgs> Up { add { gestures.Up += value; } remove { gestures.Up -= value; } }
        public event EventHandler<TapEventArgs> Tapped { add { gestures.Tapped += value; } remove { gestures.Tapped -= value; } }

        public ICommand DownCommand { get { return (ICommand)GetValue(DownCommandProperty); } set { SetValue(DownCommandProperty, value); } }
        public ICommand UpCommand { get { return (ICommand)GetValue(UpCommandProperty); } set { SetValue(UpCommandProperty, value); } }
        public ICommand TappingCommand { get { return (ICommand)GetValue(TappingCommandProperty); } set { SetValue(TappingCommandProperty, value); } }
        public ICommand TappedCommand { get { return (ICommand)GetValue(TappedCommandProperty); } set { SetValue(TappedCommandProperty, value); } }
        public ICommand LongPressedCommand { get { return (ICommand)GetValue(LongPressedCommandProperty); } set { SetValue(LongPressedCommandProperty, value); } }

        public bool HandlesTap => gestures.HandlesTap(this);
        public bool HandlesLongPress => gestures.HandlesLongPress(this);
        public void RaiseTap(Point at) => gestures.RaiseTap(this, at);
        public void RaiseLongPress(Point at) => gestures.RaiseLongPress(this, at);
    }
}
