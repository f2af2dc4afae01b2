/*
 * Abstract pixel canvas with an integer size. Size combines Width and Height, and CreateSurface
 * opens drawing onto the canvas.
 */
using System;

namespace Ixrodor.Gfx
{
    public abstract class Canvas : DisposableImpl
    {
        internal abstract object NativeObject { get; }

        public abstract Int32 Width { get; }
        public abstract Int32 Height { get; }
        public System.Drawing.Size Size { get { return new System.Drawing.Size(this.Width, this.Height); } }

        public abstract Surface CreateSurface();
    }
}
