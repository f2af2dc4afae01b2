/*
 * Wraps a System.Drawing bitmap that the texture owns and disposes with itself. Width and height
 * are read from the bitmap on each call.
 */
using System;
using System.Drawing;

namespace Ixrodor.Gfx.Gdi
{
    internal sealed class GdiTexture : Texture
    {
        Bitmap bitmap;
        internal GdiTexture(Bitmap bitmap)
        {
            this.bitmap = bitmap;
        }
        protected override void DisposeImpl()
        {
            bitmap.Dispose();
        }
        internal override object NativeObject
        {
            get { return bitmap; }
        }
        public override Int32 Width
        {
            get { return this.bitmap.Width; }
        }
        public override Int32 Height
        {
            get { return this.bitmap.Height; }
        }
    }
}
