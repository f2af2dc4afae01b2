/*
 * Converts System.Drawing points, sizes and rectangles into the Direct2D value types that
 * DxContext passes to its render target, keeping the coordinates as they are.
 */
using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;
using System.Drawing;

namespace Ixrodor.Gfx.DirectX.CodePack
{
    public static class DataTypeExtensions
    {
        public static Point2F AsPoint2F(this Point pt)
        {
            return new Point2F(pt.X, pt.Y);
        }


        public static Point2F AsPoint2F(this PointF pt)
        {
            return new Point2F(pt.X, pt.Y);
        }


        public static SizeU AsSizeU(this Size sz)
        {
            return new SizeU((uint)sz.Width, (uint)sz.Height);
        }


        public static RectF AsRectF(this Rectangle rc)
        {
            // RectF takes left, top, right and bottom edges, not a size, so Rectangle(10, 20, 30,
            // 40) becomes 10, 20, 40, 60.
            return new RectF((float)rc.X, (float)rc.Y,
                             (float)rc.Right, (float)rc.Bottom);
        }


        public static RectF AsRectF(this RectangleF rc)
        {
            return new RectF(rc.X, rc.Y,
                             rc.Right, rc.Bottom);
        }
    }
}
