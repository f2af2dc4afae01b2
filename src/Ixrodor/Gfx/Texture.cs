/*
 * Abstract drawable image with an integer size. Size is built from Width and Height on each read.
 */
using System;
using System.Drawing;

namespace Ixrodor.Gfx
{
    public abstract class Texture : DisposableImpl
    {
        internal abstract Object NativeObject { get; }
        public abstract Int32 Width { get; }
        public abstract Int32 Height { get; }

        public Size Size { get { return new Size(Width, Height); } }
    }
}
