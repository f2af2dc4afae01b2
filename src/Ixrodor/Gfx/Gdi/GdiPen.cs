/*
 * Wraps a System.Drawing pen that it owns and disposes, and reports that pen's own width.
 */
namespace Ixrodor.Gfx.Gdi
{
    internal sealed class GdiPen : Pen
    {
        System.Drawing.Pen pen;
        public GdiPen(System.Drawing.Pen pen){
            this.pen = pen;
        }
        protected override void DisposeImpl()
        {
            pen.Dispose();
        }
        internal override object NativeObject
        {
            get { return pen; }
        }
        public override float Width
        {
            get { return this.pen.Width; }
        }
    }
}
