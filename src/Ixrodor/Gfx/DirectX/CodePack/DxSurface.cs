/*
 * Direct2D surface over one render target. Contexts, pens, brushes and textures all come from that
 * target, and the target's GDI interop view is fetched once and handed to every context. Disposal
 * releases the interop view, then the target, then the base class's shared pens, brushes and
 * toolkit.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;
using Microsoft.WindowsAPICodePack.DirectX.Graphics;
using Microsoft.WindowsAPICodePack.DirectX;
using Microsoft.WindowsAPICodePack.DirectX.WindowsImagingComponent;

namespace Ixrodor.Gfx.DirectX.CodePack
{
    internal sealed class DxSurface : Surface
    {
        readonly Microsoft.WindowsAPICodePack.DirectX.Direct2D1.RenderTarget target;
        readonly GdiInteropRenderTarget render;

        internal DxSurface(DxCanvas canvas, RenderTarget target)
            : base(canvas)
        {
            this.target = target;
            this.render = target.GdiInteropRenderTarget;
        }
        protected override void DisposeImpl()
        {
            render.Dispose();
            target.Dispose();
            base.DisposeImpl();
        }
        public override Context BeginDraw()
        {
            return new DxContext(target, render);
        }
        public override Pen CreatePen(float a, float r, float g, float b, float width)
        {
            // ColorF takes red, green, blue, alpha, so the alpha-first arguments are reordered
            // here. Components are fractions from 0 to 1.
            var brush = target.CreateSolidColorBrush(new ColorF(r, g, b, a));
            return new DxPen(brush, width);
        }
        public override Brush CreateBrush(float a, float r, float g, float b)
        {
            var brush = target.CreateSolidColorBrush(new ColorF(r, g, b, a));
            return new DxBrush(brush);
        }
        public override Texture CreateTexture(Canvas original)
        {
            // The canvas must be a DxCanvas, whose native object is the WIC bitmap; any other
            // canvas fails this cast. The whole bitmap is locked for reading, and the lock is
            // disposed once the shared bitmap is made or creation fails.
            var sobj = (ImagingBitmap)original.NativeObject;
            var slock = sobj.Lock(new BitmapRectangle(0, 0, (int)sobj.Size.Width, (int)sobj.Size.Height), BitmapLockOptions.Read);
            try
            {
                return new DxTexture(target.CreateSharedBitmap(slock));
            }
            finally
            {
                if (slock != null) slock.Dispose();
            }
        }
        public override Texture CreateTexture(Bitmap original)
        {
            // Locking as 32bppPArgb makes GDI+ hand over premultiplied pixels stored in memory as
            // blue, green, red, alpha, which matches the B8G8R8A8 premultiplied format below. The
            // new bitmap takes the render target's DPI, and UnlockBits runs even if creation
            // throws.
            var slock = original.LockBits(new Rectangle(0, 0, original.Width, original.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                var pixelFrm = new Microsoft.WindowsAPICodePack.DirectX.Direct2D1.PixelFormat(Format.B8G8R8A8UNorm, AlphaMode.Premultiplied);
                var dpi = target.Dpi;
                var bmpprops = new BitmapProperties(pixelFrm, dpi.X, dpi.Y);
                var bmp = target.CreateBitmap(original.Size.AsSizeU(), slock.Scan0, (UInt32)slock.Stride, bmpprops);
                return new DxTexture(bmp);
            }
            finally
            {
                original.UnlockBits(slock);
            }
        }
    }
}
