/*
 * Wraps a Direct2D brush as the program's Brush type, and DxContext casts NativeObject back to the
 * Direct2D brush when drawing.
 */
using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;
using System.Drawing;
using System;


namespace Ixrodor.Gfx.DirectX.CodePack
{
    internal sealed class DxBrush : Brush
    {
        private readonly Microsoft.WindowsAPICodePack.DirectX.Direct2D1.Brush brush;


        internal DxBrush(Microsoft.WindowsAPICodePack.DirectX.Direct2D1.Brush brush)
        {
            this.brush = brush;
        }


        /// <summary>
        /// The wrapper owns the native brush and releases it on disposal.
        /// </summary>
        protected override void DisposeImpl()
        {
            brush.Dispose();
        }


        internal override Object NativeObject => brush;
    }
}
