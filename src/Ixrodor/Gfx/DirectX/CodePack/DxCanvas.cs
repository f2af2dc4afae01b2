/*
 * Direct2D backend canvas backed by a WIC bitmap. It caches the bitmap's size as integers, exposes
 * the bitmap as its native object, and creates surfaces by wrapping a fresh Direct2D render target
 * over that bitmap. Disposing the canvas disposes only the bitmap; the two factories are not
 * disposed here.
 */
using System;
using System.Drawing;
using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;
using Microsoft.WindowsAPICodePack.DirectX.WindowsImagingComponent;
using Microsoft.WindowsAPICodePack.DirectX.DirectWrite;
using Microsoft.WindowsAPICodePack.DirectX;
using Microsoft.WindowsAPICodePack.DirectX.Graphics;

namespace Ixrodor.Gfx.DirectX.CodePack
{
    internal sealed class DxCanvas : Canvas
    {
        readonly Microsoft.WindowsAPICodePack.DirectX.Direct2D1.D2DFactory d2factory;
        readonly Microsoft.WindowsAPICodePack.DirectX.WindowsImagingComponent.ImagingFactory wifactory;
        readonly Microsoft.WindowsAPICodePack.DirectX.WindowsImagingComponent.ImagingBitmap bitmap;
        readonly Int32 width;
        readonly Int32 height;

        internal DxCanvas(D2DFactory d2factory, ImagingFactory wifactory, ImagingBitmap bitmap)
        {
            this.d2factory = d2factory;
            this.wifactory = wifactory;
            this.bitmap = bitmap;
            // The size is cast to int once and cached, so Width and Height never query the bitmap
            // again.
            this.width = (int)bitmap.Size.Width;
            this.height = (int)bitmap.Size.Height;
        }

        protected override void DisposeImpl()
        {
            bitmap.Dispose();
        }
        internal override object NativeObject
        {
            get { return this.bitmap; }
        }

        public override int Width
        {
            get { return this.width; }
        }
        public override int Height
        {
            get { return this.height; }
        }
        public override Surface CreateSurface()
        {
            // Each call builds a new render target over the same bitmap. Premultiplied BGRA
            // matches the format DxSurface uses for textures, and the zero DPI values ask Direct2D
            // for its default DPI. The GdiCompatible usage is what allows DxSurface to obtain the
            // GDI interop target.
            var props = new RenderTargetProperties(RenderTargetType.Default, new PixelFormat(Format.B8G8R8A8UNorm, AlphaMode.Premultiplied), 0, 0, RenderTargetUsages.GdiCompatible, Microsoft.WindowsAPICodePack.DirectX.Direct3D.FeatureLevel.Default);
            var wicRT = d2factory.CreateWicBitmapRenderTarget(bitmap, props);
            return new DxSurface(this, wicRT);
        }
    }
}
