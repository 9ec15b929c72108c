using System;
using System.Linq;
using Calbedex.Shared.Geometry2D;
using Xamarin.Forms;

namespace Common.BimEngine
{
    /// <summary>
    /// Turns finger drags on a view into moves: onMove(center, fingers, offset, scale) with the
    /// offset in view units and the pinch scale. After a drag the motion runs on, slowing down, one
    /// step per Tick (call it once per frame).
    /// </summary>
    public class MultiTouchHandler
    {
        /// <summary>The share of the last move each following frame continues with.</summary>
        const double Inertia = 0.5;

        readonly Action<Double2, int, Double2, double> onMove;
        Double2 start;
        double startSpread;
        Double2 center;
        int fingers;
        Double2 velocity;

        public MultiTouchHandler(Action<Double2, int, Double2, double> onMove, MR.Gestures.ContentView view)
        {
            this.onMove = onMove;
            view.Down += (sender, e) =>
            {
                start = Center(e.Touches);
                startSpread = Spread(e.Touches, start);
                fingers = e.Touches.Length;
                velocity = default(Double2);
            };
            view.Up += (sender, e) =>
            {
                center = Center(e.Touches);
                var spread = Spread(e.Touches, center);
                var offset = center - start;
                velocity = offset * Inertia;
                onMove(center, fingers, offset, startSpread > 0 && spread > 0 ? spread / startSpread : 1);
            };
        }

        /// <summary>Continues the last drag with less speed, until it has died down.</summary>
        public void Tick()
        {
            if (velocity.Length() < 0.01)
            {
                return;
            }
            onMove(center, fingers, velocity, 1);
            velocity = velocity * Inertia;
        }

        static Double2 Center(Point[] touches) => new Double2(touches.Average(t => t.X), touches.Average(t => t.Y));

        static double Spread(Point[] touches, Double2 center) => touches.Average(t => (new Double2(t.X, t.Y) - center).Length());
    }
}
