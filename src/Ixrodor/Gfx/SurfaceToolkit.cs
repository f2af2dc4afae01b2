/*
 * Creates a fixed set of solid-colour brushes from one surface and disposes them all together.
 */
using System.Drawing;


namespace Ixrodor.Gfx
{
    public sealed class SurfaceToolkit :
        DisposableImpl 
    {
        public readonly Brush WhiteBrush;
        public readonly Brush BlackBrush;
        public readonly Brush DGrayBrush;
        public readonly Brush LGrayBrush;

        public readonly Brush RedBrush;
        public readonly Brush BlueBrush;
        public readonly Brush GreenBrush;

        public readonly TextFormat SystemFont;


        public SurfaceToolkit(Surface surface)
        {
            // The brushes come from the given surface's backend, so use them only with that
            // backend's contexts; DxContext, for one, casts NativeObject to a Direct2D brush.
            WhiteBrush = surface.CreateBrush(Color.White);
            BlackBrush = surface.CreateBrush(Color.Black);
            DGrayBrush = surface.CreateBrush(Color.DarkGray);
            LGrayBrush = surface.CreateBrush(Color.LightGray);

            RedBrush = surface.CreateBrush(Color.Red);
            BlueBrush = surface.CreateBrush(Color.Blue);
            GreenBrush = surface.CreateBrush(Color.Green);
        }


        protected override void DisposeImpl()
        {
            // The toolkit owns these brushes, and the fields must not be used after disposal.
            WhiteBrush.Dispose();
            BlackBrush.Dispose();
            DGrayBrush.Dispose();
            LGrayBrush.Dispose();

            RedBrush.Dispose();
            BlueBrush.Dispose();
            GreenBrush.Dispose();
        }
    }
}
