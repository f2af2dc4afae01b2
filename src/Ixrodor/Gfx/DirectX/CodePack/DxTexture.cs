/*
 * Direct2D texture wrapping one D2DBitmap, which it disposes with itself. Width and height are
 * read from the bitmap's size on each call.
 */
using Microsoft.WindowsAPICodePack.DirectX;
using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;
using Microsoft.WindowsAPICodePack.DirectX.DirectWrite;
using Microsoft.WindowsAPICodePack.DirectX.Graphics;
using Microsoft.WindowsAPICodePack.DirectX.WindowsImagingComponent;
using Microsoft.WindowsAPICodePack.DirectX.Direct3D;

namespace Ixrodor.Gfx.DirectX.CodePack
{
    internal sealed class DxTexture : Texture
    {
        readonly D2DBitmap bitmap;
        internal DxTexture(D2DBitmap bitmap)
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
        public override int Width
        {
            // The float size is truncated toward zero, so a width of 99.7 reports 99.
            get { return (int)(this.bitmap.Size.Width); }
        }
        public override int Height
        {
            get { return (int)(this.bitmap.Size.Height); }
        }
    }
}
