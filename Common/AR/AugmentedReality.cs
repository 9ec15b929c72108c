using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using BIMProxy;
using Calbedex.Shared.Algo;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using Common.BimEngine;
using Common.DependencyServices;
using Xamarin.Forms;

namespace Common.AR
{
    /// <summary>
    /// An AR session: the building model laid over the camera picture of the room the user stands
    /// in. The camera picture and motion tracking are the platform's; here the floor is found with
    /// the first tracked frame, a drag turns the model (manual alignment) and a tap picks the
    /// element under it.
    /// </summary>
    public class AugmentedReality
    {
        /// <summary>How far one AdjustFloorHeight step moves the floor, in model units.</summary>
        const double FloorStep = 0.01;

        ARSessionStatus status;
        Action<ARStatus> statusChanged;
        Action<PickInfo> picked;
        Action<byte[]> screenshotTaken;
        Action manualAlignmentStarted;
        IRenderer renderer;
        MR.Gestures.ContentView view;
        MultiTouchHandler touch;
        RenderEngine engine;
        Camera camera;
        bool paused;
        bool takeScreenshot;

        /// <summary>The room the session was started in.</summary>
        public ViewRoom Room { get; private set; }

        /// <summary>Steps the floor was moved by AdjustFloorHeight.</summary>
        public int FloorHeightOffset { get; private set; }

        /// <summary>Times the device was asked to vibrate.</summary>
        public int Vibrations { get; private set; }

        /// <summary>AR needs the camera: available runs when the user grants it, else notAvailable.</summary>
        public async void IsARAvailable(Action available, Action<ARStatus> notAvailable)
        {
            var granted = await DependencyService.Get<ICheckPermissionService>().RequestPermission(Permission.Camera);
            if (granted)
            {
                available();
            }
            else
            {
                notAvailable(ARStatus.CameraPermissionNotAvailable);
            }
        }

        /// <summary>
        /// Starts the session at the view controller's eye, in the room around it. Returns the
        /// camera view to show; the engine and camera go to engineReady once a room is found.
        /// </summary>
        public MR.Gestures.ContentView Init(ViewController vc, List<ViewRoom> rooms, ViewUVTransformation room2Site,
            Action<ARStatus> statusChanged, Action<RenderEngine, Camera> engineReady, Action<PickInfo> picked,
            Action<byte[]> screenshotTaken, Action manualAlignmentStarted)
        {
            this.statusChanged = statusChanged;
            this.picked = picked;
            this.screenshotTaken = screenshotTaken;
            this.manualAlignmentStarted = manualAlignmentStarted;
            status = new ARSessionStatus();
            paused = false;
            FloorHeightOffset = 0;
            camera = vc.CreateCamera();
            engine = new RenderEngine();
            renderer = StandInRenderer.Create();
            view = renderer.Init(OnFrame, true);
            view.Tapped += (sender, e) => Pick(e.Center);
            touch = new MultiTouchHandler(OnMove, view);

            var eye = (camera.EyePos + vc.RenderOffset).XZ;
            Room = rooms.FirstOrDefault(r => Contains(r, room2Site, eye));
            if (rooms.Count == 0)
            {
                statusChanged(ARStatus.NoRoomInModel);
            }
            else if (Room == null)
            {
                statusChanged(ARStatus.NotInRoom);
            }
            else
            {
                statusChanged(ARStatus.Starting);
                engineReady(engine, camera);
                renderer.RequestRefresh();
            }
            return view;
        }

        public ARSessionStatus GetStatus() => status;

        /// <summary>The user accepts the model's placement.</summary>
        public void CompleteAlignment()
        {
            if (status == null)
            {
                return;
            }
            status.Done = true;
            statusChanged(ARStatus.IsTracking);
        }

        /// <summary>Starts the alignment over: the floor is looked for again.</summary>
        public void Restart()
        {
            status = new ARSessionStatus();
            statusChanged(ARStatus.Restarting);
            renderer?.RequestRefresh();
        }

        /// <summary>Moves the model's floor up (positive) or down by whole steps.</summary>
        public void AdjustFloorHeight(int steps)
        {
            FloorHeightOffset += steps;
            camera.EyePos -= new Double3(0, steps * FloorStep, 0);
            renderer?.RequestRefresh();
        }

        public void PerformHapticFeedback()
        {
            Vibrations++;
        }

        public void TakeScreenshot()
        {
            takeScreenshot = true;
            renderer?.RequestRefresh();
        }

        public void OnPause()
        {
            paused = true;
        }

        public void OnResume()
        {
            paused = false;
            renderer?.RequestRefresh();
        }

        /// <summary>Ends the session; its view shows nothing more.</summary>
        public void Stop()
        {
            renderer?.Dispose();
            renderer = null;
            status = null;
            Room = null;
        }

        void OnFrame(Rectangle rect)
        {
            if (paused || status == null)
            {
                return;
            }
            touch.Tick();
            engine.Draw();
            if (!status.FloorFound)
            {
                status.FloorFound = true;
                statusChanged(ARStatus.IsTracking);
            }
            if (takeScreenshot)
            {
                takeScreenshot = false;
                screenshotTaken(renderer.BackbufferToJpeg());
            }
        }

        void Pick(Point at)
        {
            if (status == null)
            {
                return;
            }
            var size = StandInRenderer.SizeOf(view);
            var node = engine.Pick(camera.EyePos, camera.RayThrough(at.X, at.Y, size.Width, size.Height), out var position);
            picked(node == null ? null : new PickInfo { ID = node.ID, Position = position });
        }

        /// <summary>Before the placement is accepted, a drag turns the model around the user.</summary>
        void OnMove(Double2 center, int fingers, Double2 offset, double scale)
        {
            if (status == null || status.Done || offset.Length() < 0.01)
            {
                return;
            }
            manualAlignmentStarted();
            camera.Heading += offset.X * camera.FieldOfViewY / Math.Max(1, view.Height);
            renderer?.RequestRefresh();
        }

        /// <summary>Whether the room's floor outline, carried to site coordinates, covers the ground point (X, Z).</summary>
        static bool Contains(ViewRoom room, ViewUVTransformation room2Site, Double2 ground)
        {
            if (string.IsNullOrEmpty(room.Triangles) || room2Site == null)
            {
                return false;
            }
            var xml = XElement.Parse(room.Triangles);
            var coords = xml.Attribute("coords").Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => double.Parse(c, CultureInfo.InvariantCulture)).ToList();
            var indices = xml.Attribute("indices").Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            Double2 Site(int i) => (Vec(room2Site.Origin) + Vec(room2Site.UVec) * coords[2 * i] + Vec(room2Site.VVec) * coords[2 * i + 1]).XZ;
            for (var t = 0; t + 2 < indices.Count; t += 3)
            {
                if (Intersection.PointInTriangle(ground, Site(indices[t]), Site(indices[t + 1]), Site(indices[t + 2])))
                {
                    return true;
                }
            }
            return false;
        }

        static Double3 Vec(ViewUVTransformationVec3 v) => new Double3(v.X, v.Y, v.Z);
    }
}
