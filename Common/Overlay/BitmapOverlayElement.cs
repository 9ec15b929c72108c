using System;
using System.Collections.Generic;
using System.Linq;
using Calbedex.Shared.Geometry2D;
using Common.DependencyServices;
using TileEngine.TileProvider;

namespace Common.Overlay
{
    /// <summary>
    /// Markers drawn at map positions with a fixed size on screen: a texture, or meshes a generator
    /// builds for each frame (position and size given in clip space, -1 to 1).
    /// </summary>
    public class BitmapOverlayElement : OverlayElementBase
    {
        class Bitmap
        {
            public Double2 Position;
            public Texture Texture;
            public Action<Float2, Float2, List<Colored2DMeshBase>> Generator;
            public Double2 Size;
            public int Key;
        }

        readonly List<Bitmap> bitmaps = new List<Bitmap>();
        readonly IRenderer renderer;

        public BitmapOverlayElement(TileProviderBase provider, IRenderer renderer)
            : base(provider)
        {
            this.renderer = renderer;
        }

        /// <summary>The meshes the generators built for the last frame.</summary>
        public List<Colored2DMeshBase> Meshes { get; } = new List<Colored2DMeshBase>();

        /// <param name="size">Width and height in view units.</param>
        /// <param name="key">Groups bitmaps for RemoveBitmap.</param>
        public void AddBitmap(Double2 position, Texture texture, Double2 size, int key)
        {
            bitmaps.Add(new Bitmap { Position = position, Texture = texture, Size = size, Key = key });
        }

        public void AddBitmap(Double2 position, Action<Float2, Float2, List<Colored2DMeshBase>> generator, Double2 size, int key)
        {
            bitmaps.Add(new Bitmap { Position = position, Generator = generator, Size = size, Key = key });
        }

        /// <summary>Removes every bitmap added with the key.</summary>
        public void RemoveBitmap(int key)
        {
            bitmaps.RemoveAll(b => b.Key == key);
        }

        public void ClearBitmaps()
        {
            bitmaps.Clear();
        }

        /// <summary>True when the position is under a bitmap's square on screen.</summary>
        public override bool ContainsPoint(Double2 mapPosition, double pixelScale)
        {
            if (Render == null)
            {
                return false;
            }
            var point = Render.MapToCanvasSpace(mapPosition);
            return bitmaps.Any(b =>
            {
                var offset = Render.MapToCanvasSpace(b.Position) - point;
                return Math.Abs(offset.X) <= b.Size.X * pixelScale / 2 && Math.Abs(offset.Y) <= b.Size.Y * pixelScale / 2;
            });
        }

        public override IEnumerable<string> Describe(double pixelScale)
        {
            Meshes.Clear();
            if (!Visible || Render == null)
            {
                yield break;
            }
            var view = Render.ViewSize;
            foreach (var b in bitmaps.ToList())
            {
                var canvas = Render.MapToCanvasSpace(b.Position);
                if (b.Generator != null)
                {
                    // Canvas pixels to clip space: x from -1 (left) to 1, y from 1 (top) to -1.
                    var clip = new Float2((float)(canvas.X / view.X * 2 - 1), (float)(1 - canvas.Y / view.Y * 2));
                    var clipSize = new Float2((float)(b.Size.X * pixelScale / view.X), (float)(b.Size.Y * pixelScale / view.Y));
                    b.Generator(clip, clipSize, Meshes);
                }
                var name = b.Texture?.Name ?? (Meshes.LastOrDefault() as Colored2DMesh)?.Texture?.Name ?? "mesh";
                yield return $"marker {name} at {Render.ViewPoint(b.Position, pixelScale)}";
            }
        }
    }
}
