// Stand-in for the MR.Gestures package's event args: where the fingers touched (view coordinates) and
// where the view is on the screen.
using System;
using System.Linq;
using Xamarin.Forms;

namespace MR.Gestures
{
    public class BaseGestureEventArgs : EventArgs
    {
        public BaseGestureEventArgs(Point[] touches, Rectangle viewPosition, bool cancelled)
        {
            Touches = touches;
            ViewPosition = viewPosition;
            Cancelled = cancelled;
        }

        /// <summary>The touch points, relative to the view.</summary>
        public Point[] Touches { get; }

        /// <summary>The view's position and size on the screen.</summary>
        public Rectangle ViewPosition { get; }

        /// <summary>True when the system interrupted the gesture.</summary>
        public bool Cancelled { get; }

        /// <summary>The centre of the touches, relative to the view.</summary>
        public Point Center
        {
            get { return new Point(Touches.Average(t => t.X), Touches.Average(t => t.Y)); }
        }
    }

    public class DownUpEventArgs : BaseGestureEventArgs
    {
        public DownUpEventArgs(Point[] touches, Rectangle viewPosition, bool cancelled)
            : base(touches, viewPosition, cancelled)
        {
        }
    }

    public class TapEventArgs : BaseGestureEventArgs
    {
        public TapEventArgs(Point[] touches, Rectangle viewPosition, bool cancelled)
            : base(touches, viewPosition, cancelled)
        {
        }
    }

    public class LongPressEventArgs : TapEventArgs
    {
        public LongPressEventArgs(Point[] touches, Rectangle viewPosition, bool cancelled)
            : base(touches, viewPosition, cancelled)
        {
        }
    }
}
