/*
 * Pairs a Direct2D brush with a stroke width, since Direct2D has no pen object and takes the width
 * at each draw call. Disposing the pen disposes the brush.
 */
using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;

namespace Ixrodor.Gfx.DirectX.CodePack
{
    internal sealed class DxPen : Pen
    {
        readonly Microsoft.WindowsAPICodePack.DirectX.Direct2D1.Brush brush;
        readonly float strokeWidth;
        internal DxPen(Microsoft.WindowsAPICodePack.DirectX.Direct2D1.Brush brush, float strokeWidth)
        {
            this.brush = brush;
            this.strokeWidth = strokeWidth;
        }
        protected override void DisposeImpl()
        {
            brush.Dispose();
        }
        internal override object NativeObject
        {
            get { return brush; }
        }
        public override float Width
        {
            get { return strokeWidth; }
        }
    }
}
