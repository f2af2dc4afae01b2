/*
 * GDI+ drawing context that forwards transforms, shapes, text and images to a Graphics object it
 * shares with its GdiSurface, and that can also lend out a GDI device context for the canvas
 * bitmap. Each context takes the screen DC and a compatible memory DC when built and frees both on
 * disposal, but never disposes the Graphics, which belongs to the surface. Between GetDC and
 * ReleaseDC, the memory DC holds an HBITMAP made from the canvas bitmap, so the two calls must be
 * paired. A color matrix and image attributes are kept for alpha-blended texture drawing.
 */
using System;
using System.Drawing;
using Ixrodor.Win32;
using System.Drawing.Imaging;

namespace Ixrodor.Gfx.Gdi
{
    internal sealed class GdiContext : Context
    {
        readonly GdiCanvas canvas;
        readonly Graphics g;
        /// <summary>
        /// Reused by every alpha-blended DrawTexture call. Each call sets the diagonal before
        /// applying the matrix, and all other entries stay zero.
        /// </summary>
        readonly ColorMatrix cm = new ColorMatrix();
        readonly ImageAttributes ia = new ImageAttributes();
        readonly IntPtr dcScreen;
        readonly IntPtr dcMemory;
        IntPtr bmphandle;
        IntPtr oldobject;

        public GdiContext(GdiCanvas canvas, Graphics g)
        {
            this.canvas = canvas;
            this.g = g;
            this.dcScreen = User32.GetDC(IntPtr.Zero);
            this.dcMemory = Gdi32.CreateCompatibleDC(dcScreen);

        }
        protected override void DisposeImpl()
        {
            Gdi32.DeleteDC(dcMemory);
            User32.ReleaseDC(IntPtr.Zero, dcScreen);
            ia.Dispose();
        }

        public override IntPtr GetDC()
        {
            // Requires the canvas image to be a Bitmap, or the cast throws. A new HBITMAP with a
            // transparent black background is selected into the memory DC, and the previously
            // selected object is saved so ReleaseDC can restore it. Calling GetDC twice without
            // ReleaseDC overwrites both saved handles.
            Bitmap bmp = (Bitmap)this.canvas.NativeObject;
            this.bmphandle = bmp.GetHbitmap(Color.FromArgb(0));
            oldobject = Gdi32.SelectObject(dcMemory, bmphandle);
            return dcMemory;
        }

        public override void ReleaseDC()
        {
            // The old object goes back first because a bitmap still selected into a DC cannot be
            // deleted.
            Gdi32.SelectObject(dcMemory, oldobject);
            Gdi32.DeleteObject(bmphandle);
        }

        public override void ResetTransform()
        {
            this.g.ResetTransform();
        }
        public override void TranslateTransform(float dx, float dy)
        {
            this.g.TranslateTransform(dx, dy);
        }
        public override void ScaleTransform(float sx, float sy)
        {
            this.g.ScaleTransform(sx, sy);
        }
        public override void RotateTransform(float angle)
        {
            this.g.RotateTransform(angle);
        }

        public override void Clear()
        {
            // ARGB value 0 is fully transparent black.
            this.g.Clear(Color.FromArgb(0));
        }
        public override void Clear(float a, float r, float g, float b)
        {
            // Each 0-to-1 component is scaled by 255 and truncated, so 0.5 becomes 127 and 1.0
            // becomes 255. Values outside 0 to 1 give components that Color.FromArgb rejects with
            // an ArgumentException.
            this.g.Clear(Color.FromArgb((int)(a * 255), (int)(r * 255), (int)(g * 255), (int)(b * 255)));
        }
        public override void DrawLine(Pen pen, Point p0, Point p1)
        {
            this.g.DrawLine((System.Drawing.Pen)pen.NativeObject, p0, p1);
        }
        public override void DrawLine(Pen pen, PointF p0, PointF p1)
        {
            this.g.DrawLine((System.Drawing.Pen)pen.NativeObject, p0, p1);
        }
        public override void DrawRectangle(Pen pen, Rectangle rectangle)
        {
            this.g.DrawRectangle((System.Drawing.Pen)pen.NativeObject, rectangle);
        }
        public override void DrawRectangle(Pen pen, RectangleF rectangle)
        {
            this.g.DrawRectangle((System.Drawing.Pen)pen.NativeObject, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
        }
        public override void FillRectangle(Brush brush, Rectangle rectangle)
        {
            this.g.FillRectangle((System.Drawing.Brush)brush.NativeObject, rectangle);
        }
        public override void FillRectangle(Brush brush, RectangleF rectangle)
        {
            this.g.FillRectangle((System.Drawing.Brush)brush.NativeObject, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
        }

        public override void DrawTexture(Texture bitmap, Rectangle src, Rectangle dst, float alpha)
        {
            System.Drawing.Image img = (System.Drawing.Image)bitmap.NativeObject;
            // Only exactly 1 takes the plain path; any other alpha, even one just below 1, goes
            // through the color matrix. With ones on the diagonal and alpha in the alpha-scale
            // slot, each pixel's alpha is multiplied, so 0.5 draws an opaque pixel at half
            // opacity.
            if (alpha == 1.0f)
            {
                this.g.DrawImage(img, dst, src, GraphicsUnit.Pixel);
            }
            else
            {
                cm.Matrix00 = 1; cm.Matrix11 = 1; cm.Matrix22 = 1; cm.Matrix33 = alpha; cm.Matrix44 = 1;
                ia.SetColorMatrix(cm);
                this.g.DrawImage(img, dst, src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel, ia);
            }
        }
        public override void DrawTexture(Texture bitmap, RectangleF src, RectangleF dst, float alpha)
        {
            System.Drawing.Image img = (System.Drawing.Image)bitmap.NativeObject;
            if (alpha == 1.0f)
            {
                this.g.DrawImage(img, dst, src, GraphicsUnit.Pixel);
            }
            else
            {
                cm.Matrix00 = 1; cm.Matrix11 = 1; cm.Matrix22 = 1; cm.Matrix33 = alpha; cm.Matrix44 = 1;
                ia.SetColorMatrix(cm);
                // The three points are the destination's upper-left, upper-right and lower-left
                // corners, which is how this DrawImage overload places the image.
                var dstPoints = new[] { new PointF(dst.Left, dst.Top), new PointF(dst.Right, dst.Top), new PointF(dst.Left, dst.Bottom) };
                this.g.DrawImage(img, dstPoints, src, GraphicsUnit.Pixel, ia);
            }
        }

        public override void DrawText(String text, TextFormat format, Rectangle layout, Brush brush)
        {
            // The hint is set on every call because the Graphics is shared with the surface and
            // AsciiArtCompatible may change between calls. Grid fitting is used when the flag is
            // set.
            if (AsciiArtCompatible)
            {
                this.g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            }
            else
            {
                this.g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            }
            // The format's native object must be a System.Drawing.Font and the brush's a
            // System.Drawing.Brush. The integer layout is widened to RectangleF.
            this.g.DrawString(text, (System.Drawing.Font)format.NativeObject, (System.Drawing.Brush)brush.NativeObject, (RectangleF)layout);
        }
        public override void DrawText(String text, TextFormat format, RectangleF layout, Brush brush)
        {
            if (AsciiArtCompatible)
            {
                this.g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            }
            else
            {
                this.g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            }
            this.g.DrawString(text, (System.Drawing.Font)format.NativeObject, (System.Drawing.Brush)brush.NativeObject, layout);
        }
    }
}
