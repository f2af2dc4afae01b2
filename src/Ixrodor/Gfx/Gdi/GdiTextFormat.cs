/*
 * Wraps a GDI+ font as a text format and measures text with it, owning both the font and a small
 * scratch bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;


namespace Ixrodor.Gfx.Gdi
{
    using Color = System.Drawing.Color;


    internal sealed class GdiTextFormat :
        TextFormat 
    {
        private readonly Font font;
        /// <summary>
        /// Serves only to give MeasureText a Graphics to measure with; its pixels are never read.
        /// </summary>
        private readonly Bitmap refimg =
                    new Bitmap(16, 16, PixelFormat.Format32bppPArgb);


        public GdiTextFormat(Font font)
        {
            this.font = font;
        }


        protected override void DisposeImpl()
        {
            font.Dispose();
            refimg.Dispose();
        }


        internal override Object NativeObject => font;
        public  override string FamilyName    => font.FontFamily.Name;
        public  override float  SizeInPoints  => font.SizeInPoints;
        public  override float  Height        => font.Height;


        public override FontWeight Weight
        {
            get
            {
                // Reports only Bold or Normal, so a SemiBold or Light request reads back as Bold
                // or Normal.
                return font.Bold ? FontWeight.Bold : FontWeight.Normal;
            }
        }


        public override SizeF MeasureText(string text,
                                          float maxWidth, float maxHeight)
        {
            // A fresh Graphics for each call leaves no settings shared between measurements. Text
            // wraps within maxWidth, and the layout area is limited to maxHeight.
            using (var g = Graphics.FromImage(refimg))
            {
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.SmoothingMode     = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode   = System.Drawing.Drawing2D.PixelOffsetMode.Default;

                return g.MeasureString(text, font, new SizeF(maxWidth, maxHeight));
            }
        }
    }
}
