/*
 * GDI+ canvas wrapping a System.Drawing image that it owns and disposes. Its size comes from the
 * image, and each CreateSurface call opens a new GdiSurface that draws onto that same image.
 */
using System.Drawing;

namespace Ixrodor.Gfx.Gdi
{
    internal sealed class GdiCanvas : Canvas
    {
        readonly Image image;
        internal GdiCanvas(Image image)
        {
            this.image = image;
        }
        protected override void DisposeImpl()
        {
            image.Dispose();
        }
        internal override object NativeObject
        {
            get { return this.image; }
        }
        public override int Width
        {
            get { return this.image.Width; }
        }
        public override int Height
        {
            get { return this.image.Height; }
        }
        public override Surface CreateSurface()
        {
            return new GdiSurface(this, image);
        }
    }
}
