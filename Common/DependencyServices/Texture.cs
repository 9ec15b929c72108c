using System;

namespace Common.DependencyServices
{
    /// <summary>An image loaded into a renderer.</summary>
    public class Texture : IDisposable
    {
        public Texture(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; }

        /// <summary>The encoded image as it was loaded; empty when there was no image.</summary>
        public byte[] Data { get; private set; }

        public bool IsDisposed => Data == null;

        public void Dispose()
        {
            Data = null;
        }
    }
}
