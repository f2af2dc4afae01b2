/*
 * Creates canvases and text formats backed by GDI+ bitmaps and fonts.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;


namespace Ixrodor.Gfx.Gdi
{
    public sealed class GdiDevice : Device 
    {
        public GdiDevice()
        {
        }


        public override Canvas CreateCanvas(int width, int height)
        {
            var format = PixelFormat.Format32bppPArgb;
            var image = new Bitmap(width, height, format);
            return new GdiCanvas(image);
        }


        public override Canvas CreateCanvas(Image image)
        {
            // Holds the image's monitor while cloning, so other code that locks the same image
            // cannot change it mid-copy. The canvas gets its own copy.
            Monitor.Enter(image);
            
            try
            {
                return new GdiCanvas((Image)image.Clone());
            }
            finally
            {
                Monitor.Exit(image);
            }
        }


        public override TextFormat CreateTextFormat(string familyName,
                                                    FontWeight weight,
                                                    float size)
        {
            // GDI+ fonts here are only regular or bold, so SemiBold (600) and heavier become Bold,
            // while Medium (500) and lighter stay Regular.
            var style = weight < FontWeight.SemiBold
                            ? FontStyle.Regular : FontStyle.Bold;
            var font = new Font(familyName, size, style, GraphicsUnit.Point);

            return new GdiTextFormat(font);
        }
    }
}
