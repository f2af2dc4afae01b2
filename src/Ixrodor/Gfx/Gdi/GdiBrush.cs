/*
 * Wraps a GDI+ brush, exposing it through NativeObject and disposing it with the wrapper.
 */
using System;


namespace Ixrodor.Gfx.Gdi
{
    internal sealed class GdiBrush : Brush
    {
        private System.Drawing.Brush brush;


        internal GdiBrush(System.Drawing.Brush brush)
        {
            this.brush = brush;
        }


        protected override void DisposeImpl()
        {
            brush.Dispose();
        }


        internal override Object NativeObject => brush;
    }
}
