/*
 * GDI+ surface that opens one Graphics on the canvas image, set to high-quality smoothing and
 * interpolation, and hands it to every context that BeginDraw creates. Pens and brushes are built
 * from 0-to-1 ARGB components, and textures are separate clones of bitmaps. Disposing it disposes
 * the Graphics before the base class's shared resources.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Ixrodor.Gfx.Gdi
{
    internal sealed class GdiSurface : Surface
    {
        readonly GdiCanvas canvas;
        readonly Graphics g;

        static Color GetColorFromArgb(float a, float r, float g, float b)
        {
            // Components are scaled by 255 and truncated, so 0.5 gives 127. Values outside 0 to 1
            // make Color.FromArgb throw an ArgumentException.
            return Color.FromArgb((int)(a * 255), (int)(r * 255), (int)(g * 255), (int)(b * 255));
        }
        public GdiSurface(GdiCanvas canvas, Image image)
            : base(canvas)
        {
            this.canvas = canvas;
            this.g = Graphics.FromImage(image);
            this.g.SmoothingMode = SmoothingMode.HighQuality;
            this.g.InterpolationMode = InterpolationMode.High;
        }
        protected override void DisposeImpl()
        {
            this.g.Dispose();
            base.DisposeImpl();
        }

        public override Context BeginDraw()
        {
            return new GdiContext(canvas, g);
        }
        public override Pen CreatePen(float a, float r, float g, float b, float width)
        {
            return new GdiPen(new System.Drawing.Pen(GetColorFromArgb(a, r, g, b), width));
        }
        public override Brush CreateBrush(float a, float r, float g, float b)
        {
            var sb = new System.Drawing.SolidBrush(GetColorFromArgb(a, r, g, b));
            return new GdiBrush(sb);
        }
        public override Texture CreateTexture(Canvas original)
        {
            // The canvas image must be a Bitmap. The texture gets its own clone, so disposing the
            // canvas later leaves the texture intact.
            return CreateTexture((Bitmap)original.NativeObject);
        }
        public override Texture CreateTexture(Bitmap original)
        {
            return new GdiTexture((Bitmap)original.Clone());
        }
    }
}
