/*
 * Implements the drawing context on a Direct2D render target. The constructor calls BeginDraw and
 * disposal calls EndDraw, so every drawing call must happen between creating and disposing the
 * context. Each method unwraps the program's pens, brushes, textures and text formats through
 * NativeObject and forwards them to the render target, converted by DataTypeExtensions. Transform
 * calls combine a new matrix with the current one and store it back, so they accumulate until
 * ResetTransform.
 */
using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;
using System.Drawing;
using System.Drawing.Text;
using AlphaMode = Microsoft.WindowsAPICodePack.DirectX.Direct2D1.AlphaMode;
using DrawTextOptions = Microsoft.WindowsAPICodePack.DirectX.Direct2D1.DrawTextOptions;
using MeasuringMode = Microsoft.WindowsAPICodePack.DirectX.DirectWrite.MeasuringMode;


namespace Ixrodor.Gfx.DirectX.CodePack
{
    internal sealed class DxContext 
        : Context
    {
        private readonly RenderTarget target;
        /// <summary>
        /// Used only to hand out a GDI device context for mixed GDI and Direct2D drawing.
        /// </summary>
        private readonly GdiInteropRenderTarget render;


        internal DxContext(RenderTarget target,
                           GdiInteropRenderTarget render)
        {
            this.target = target;
            this.render = render;
            this.target.BeginDraw(); 
        }


        protected override void DisposeImpl()
        {
            target.EndDraw();
        }


        public override System.IntPtr GetDC()
        {
            // Copy mode fills the DC with what the target already shows, so GDI drawing lands on
            // top of it. Direct2D allows this only between BeginDraw and EndDraw, so ReleaseDC
            // must be called before the context is disposed.
            return render.GetDC(DCInitializeMode.Copy);
        }

        public override void ReleaseDC()
        {
            render.ReleaseDC();
        }


        public override void ResetTransform()
        {
            target.Transform = Matrix3x2F.Identity; 
        }


        public override void TranslateTransform(float dx, float dy)
        {
            var org = target.Transform; 
            var tmp = Matrix3x2F.Translation(dx, dy);

            tmp.Multiply(org);  // see doc of Transform-method 
            target.Transform = tmp; 
        }


        public override void ScaleTransform(float sx, float sy)
        {
            var org = target.Transform;
            var tmp = Matrix3x2F.Scale(sx, sy);

            tmp.Multiply(org);  // see doc of Transform-method 
            target.Transform = tmp; 
        }


        public override void RotateTransform(float angle)
        {
            var org = target.Transform; 
            var tmp = Matrix3x2F.Rotation(angle);

            tmp.Multiply(org);  // see doc of Transform-method 
            target.Transform = tmp; 
        }


        public override void Clear()
        {
            target.Clear();
        }


        public override void Clear(float a, float r, float g, float b)
        {
            // ColorF takes red, green, blue, alpha, so the alpha-first parameters are reordered
            // here.
            var color = new ColorF(r, g, b, a);

            target.Clear(color); 
        }


        public override void DrawLine(Pen pen, Point p0, Point p1)
        {
            // The pen must come from the Direct2D backend, because a NativeObject of another type
            // makes this cast throw InvalidCastException.
            var brush = (Microsoft.WindowsAPICodePack.DirectX.Direct2D1.Brush)
                                pen.NativeObject;

            // No half-pixel shift is applied to integer points here, unlike the Rectangle
            // overloads.
            target.DrawLine(p0.AsPoint2F(), 
                            p1.AsPoint2F(), brush, pen.Width); 
        }


        public override void DrawLine(Pen pen, PointF p0, PointF p1)
        {
            var brush = (Microsoft.WindowsAPICodePack.DirectX.Direct2D1.Brush)
                                pen.NativeObject;

            target.DrawLine(p0.AsPoint2F(),
                            p1.AsPoint2F(), brush, pen.Width);
        }


        public override void DrawRectangle(Pen pen, Rectangle rectangle)
        {
            RectangleF rect = rectangle;
            // Moves the rectangle half a pixel so integer edges fall on pixel centres and a
            // one-unit stroke covers one pixel row instead of blurring over two. The size is
            // unchanged, so Rectangle(0, 0, 10, 10) becomes RectF(0.5, 0.5, 10.5, 10.5).
            rect.X += 0.5f; rect.Y += 0.5f;
            DrawRectangle(pen, rect);
        }


        public override void DrawRectangle(Pen pen, RectangleF rectangle)
        {
            var brush = (Microsoft.WindowsAPICodePack.DirectX.Direct2D1.Brush)
                                pen.NativeObject;
            target.DrawRectangle(rectangle.AsRectF(), brush, pen.Width);
        }


        public override void FillRectangle(Brush brush, Rectangle rectangle)
        {
            RectangleF rect = rectangle;
            // Uses the same half-pixel shift as DrawRectangle so that a fill and an outline of the
            // same Rectangle line up.
            rect.X += 0.5f; rect.Y += 0.5f;
            FillRectangle(brush, rect);
        }


        public override void FillRectangle(Brush brush, RectangleF rectangle)
        {
            var brushNative = (Microsoft.WindowsAPICodePack.DirectX.Direct2D1.Brush)
                                brush.NativeObject;

            target.FillRectangle(rectangle.AsRectF(), brushNative);
        }


        public override void DrawTexture(Texture bitmap,
                                         Rectangle src, Rectangle dst,
                                         float alpha)
        {
            // The texture must wrap a Direct2D bitmap, otherwise this cast throws.
            var image = (Microsoft.WindowsAPICodePack.DirectX.Direct2D1.D2DBitmap)
                                bitmap.NativeObject;

            // DrawBitmap takes the destination before the source. Alpha is the opacity, and linear
            // interpolation smooths scaling when the two rectangles differ in size.
            target.DrawBitmap( image, alpha,
                               BitmapInterpolationMode.Linear,
                               dst.AsRectF(), src.AsRectF());
        }


        public override void DrawTexture(Texture bitmap,
                                         RectangleF src, RectangleF dst,
                                         float alpha)
        {
            var image = (Microsoft.WindowsAPICodePack.DirectX.Direct2D1.D2DBitmap)
                                bitmap.NativeObject;

            target.DrawBitmap( image, alpha,
                               BitmapInterpolationMode.Linear,
                               dst.AsRectF(), src.AsRectF());
        }


        public override void DrawText(string text, TextFormat format,
                                         Rectangle layout, Brush brush)
        {
            var textfrmt = (Microsoft.WindowsAPICodePack.DirectX.DirectWrite.TextFormat)
                                format.NativeObject;
            var nativebrush = (Microsoft.WindowsAPICodePack.DirectX.Direct2D1.Brush)
                                brush.NativeObject;
            // AsciiArtCompatible picks GDI-classic measuring so glyph advances follow GDI metrics;
            // otherwise DirectWrite's natural measuring is used.
            var measuremode = AsciiArtCompatible ? MeasuringMode.GdiClassic
                                                 : MeasuringMode.Natural;
            // NoSnap leaves text unsnapped to the pixel grid, and the integer layout is not
            // shifted by half a pixel as rectangles are.
            target.DrawText(
                text, 
                textfrmt, 
                layout.AsRectF(), 
                nativebrush, 
                DrawTextOptions.NoSnap, 
                measuremode);
        }


        public override void DrawText(string text, TextFormat format,
                                         RectangleF layout, Brush brush)
        {
            var textfrmt = (Microsoft.WindowsAPICodePack.DirectX.DirectWrite.TextFormat)
                                format.NativeObject;
            var nativebrush = (Microsoft.WindowsAPICodePack.DirectX.Direct2D1.Brush)
                                brush.NativeObject;
            // Uses the same measuring choice as the Rectangle overload.
            var measuremode = AsciiArtCompatible ? MeasuringMode.GdiClassic
                                                 : MeasuringMode.Natural;
            target.DrawText(
                text,
                textfrmt,
                layout.AsRectF(),
                nativebrush,
                DrawTextOptions.NoSnap,
                measuremode);
        }
    }
}
