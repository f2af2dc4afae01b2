/*
 * Creates canvases and text formats backed by Direct2D, DirectWrite and the Windows Imaging
 * Component. The three factories are made once per device, handed to the canvases and text formats
 * it creates, and released together on disposal. Canvases render into a premultiplied 32-bit WIC
 * bitmap, and a System.Drawing image is copied into a new such bitmap row by row.
 */
using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;
using Microsoft.WindowsAPICodePack.DirectX.DirectWrite;
using Microsoft.WindowsAPICodePack.DirectX.WindowsImagingComponent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;


namespace Ixrodor.Gfx.DirectX.CodePack
{
    using PixelFormat = System.Drawing.Imaging.PixelFormat;


    public sealed class DxDevice
        : Device 
    {
        private readonly D2DFactory d2factory;
        private readonly DWriteFactory dwfactory; 

        private readonly ImagingFactory wifactory;


        public DxDevice()
        {
            // A multithreaded factory synchronises access to the Direct2D resources it creates, so
            // they can be used from several threads.
            d2factory = D2DFactory.CreateFactory(D2DFactoryType.MultiThreaded);
            dwfactory = DWriteFactory.CreateFactory(DWriteFactoryType.Isolated);
            wifactory = ImagingFactory.Create();
        }


        protected override void DisposeImpl()
        {
            wifactory.Dispose();
            dwfactory.Dispose();
            d2factory.Dispose();
            base.DisposeImpl();
        }


        public override Canvas CreateCanvas(int width, int height)
        {
            var image = wifactory.CreateImagingBitmap(
                          (uint)width, (uint)height,
                          PixelFormats.Pbgra32Bpp,
                          BitmapCreateCacheOption.CacheOnLoad);

            return new DxCanvas(d2factory, wifactory, image);
        }


        public override Canvas CreateCanvas(Image image)
        {
            // Only Bitmap images are accepted, and any other Image type makes this cast throw.
            var bitmap = (Bitmap)image;
            // Format32bppPArgb is premultiplied and stores its bytes as B, G, R, A in memory, the
            // same layout as the canvas's Pbgra32 pixels, so the bytes copy across without
            // conversion.
            var lockdata = bitmap.LockBits(
                             new Rectangle(0, 0, image.Width, image.Height),
                             ImageLockMode.ReadOnly,
                             PixelFormat.Format32bppPArgb);

            byte[] srcbytes = new byte[lockdata.Stride * lockdata.Height];
            Marshal.Copy(lockdata.Scan0, srcbytes, 0, srcbytes.Length);
            bitmap.UnlockBits(lockdata);

            var canvas = CreateCanvas(image.Width, image.Height);
            var imagingbuffer = (ImagingBitmap)(canvas.NativeObject);

            var rect = new BitmapRectangle(0, 0, image.Width, image.Height);
            var lockflag = BitmapLockOptions.Write;

            var buflock = imagingbuffer.Lock(rect, lockflag);
            var pData = buflock.DataPointer;
            var height = buflock.Size.Height;
            var stride = (int)buflock.Stride;

            for (var i = 0; i < height; ++i)
            {
                var srcoffs = i * stride;
                var dstoffs = i * stride;

                // Each row copies Width * 4 bytes, which is the pixel data itself, and leaves any
                // row padding beyond it untouched.
                Marshal.Copy(srcbytes, srcoffs,
                             pData.Offset(dstoffs),
                             image.Width * 4);
            }
            buflock.Dispose();

            return canvas;
        }


        public override TextFormat CreateTextFormat(string familyName,
                                                    FontWeight weight,
                                                    float sizeInPoints)
        {
            // DirectWrite sizes are device-independent pixels at 96 per inch, while points are 72
            // per inch, so 12 points becomes 12 / 72 * 96 = 16 DIPs. The wrapper still records the
            // size in points.
            float sizeInDips = (sizeInPoints / 72.0f) * 96.0f;
            // The weight is cast directly because FontWeight uses DirectWrite's numeric scale.
            var format = dwfactory.CreateTextFormat(familyName,
                                                    sizeInDips,
                                                    (Microsoft.WindowsAPICodePack.DirectX.DirectWrite.FontWeight)weight,
                                                    Microsoft.WindowsAPICodePack.DirectX.DirectWrite.FontStyle.Normal,
                                                    FontStretch.Normal);
            return new DxTextFormat(dwfactory, format, familyName,
                                    sizeInPoints, weight);
        }
    }
}
