/*
 * Backend-neutral drawing API. Backends implement transforms, clearing, lines, rectangles,
 * textures, text and GDI device-context access, and this class builds convenience calls on top of
 * them. Fill and DrawImage forward to FillRectangle and DrawTexture. DrawString draws into an
 * effectively unbounded layout box, and DrawEdgedText outlines text by drawing it several times
 * with offsets. AsciiArtCompatible is a flag that backends may read when rendering text.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Ixrodor.Gfx
{
    public abstract class Context : DisposableImpl
    {
        public bool AsciiArtCompatible { get; set; }

        /// <summary>
        /// Callers pair each GetDC with ReleaseDC, because the GDI backend keeps one bitmap handle
        /// selected into its memory DC between the two calls.
        /// </summary>
        public abstract IntPtr GetDC();
        public abstract void ReleaseDC();

        public abstract void ResetTransform();
        public abstract void TranslateTransform(float dx, float dy);
        public abstract void ScaleTransform(float sx, float sy);
        public abstract void RotateTransform(float angle);
        /// <summary>
        /// Replaces any earlier transform. Translating by the negated point makes drawing at (x, y)
        /// land at the target's top-left corner, so SetOrigin(10, 20) followed by a draw at (10,
        /// 20) hits device (0, 0).
        /// </summary>
        public void SetOrigin(float x, float y)
        {
            this.ResetTransform();
            this.TranslateTransform(-x, -y);
        }

        public abstract void Clear();
        /// <summary>
        /// Components are fractions from 0 to 1, alpha first.
        /// </summary>
        public abstract void Clear(float a, float r, float g, float b);
        public abstract void DrawLine(Pen pen, Point p0, Point p1);
        public abstract void DrawLine(Pen pen, PointF p0, PointF p1);
        public abstract void DrawRectangle(Pen pen, Rectangle rectangle);
        public abstract void DrawRectangle(Pen pen, RectangleF rectangle);
        public abstract void FillRectangle(Brush brush, Rectangle rectangle);
        public abstract void FillRectangle(Brush brush, RectangleF rectangle);
        public void Fill(Brush brush, Rectangle rectangle)
        {
            this.FillRectangle(brush, rectangle);
        }
        public void Fill(Brush brush, RectangleF rectangle)
        {
            this.FillRectangle(brush, rectangle);
        }

        public abstract void DrawTexture(Texture bitmap, Rectangle src, Rectangle dst, float alpha);
        public abstract void DrawTexture(Texture bitmap, RectangleF src, RectangleF dst, float alpha);

        public abstract void DrawText(String text, TextFormat format, Rectangle layout, Brush brush);
        public abstract void DrawText(String text, TextFormat format, RectangleF layout, Brush brush);
        public void DrawEdgedText(string text, TextFormat format, Brush foreBrush, Brush edgeBrush, float x, float y, float offset)
        {
            // The edge brush is drawn at eight points around (x, y) before the foreground: first
            // four along the axes at distance offset, then four diagonals.
            this.DrawString(text, format, edgeBrush, x - offset, y);
            this.DrawString(text, format, edgeBrush, x + offset, y);
            this.DrawString(text, format, edgeBrush, x, y - offset);
            this.DrawString(text, format, edgeBrush, x, y + offset);
            // Multiplying by 1/√2 keeps the diagonal copies at the same distance offset. With
            // offset 2, each diagonal moves about 1.414 on both axes, and sqrt(1.414² + 1.414²) ≈
            // 2.
            offset *= 0.70710678f;
            this.DrawString(text, format, edgeBrush, x - offset, y - offset);
            this.DrawString(text, format, edgeBrush, x - offset, y + offset);
            this.DrawString(text, format, edgeBrush, x + offset, y - offset);
            this.DrawString(text, format, edgeBrush, x + offset, y + offset);
            // Drawn last so the foreground text sits on top of all eight edge copies.
            this.DrawString(text, format, foreBrush, x, y);
        }
        /// <summary>
        /// Uses a one-unit edge.
        /// </summary>
        public void DrawEdgedText(string text, TextFormat format, Brush foreBrush, Brush edgeBrush, float x, float y)
        {
            this.DrawEdgedText(text, format, foreBrush, edgeBrush, x, y, 1.0f);
        }

        public void DrawString(string text, TextFormat format, Brush brush, float x, float y)
        {
            // The 32767 by 32767 box acts as an unbounded layout area starting at (x, y), so the
            // text is positioned at that point rather than fitted to a region.
            this.DrawText(text, format, new RectangleF(x, y, 32767, 32767), brush);
        }

        public void DrawImage(Texture image, Rectangle dst)
        {
            // Uses the whole texture as the source, scaled to fill dst, at full opacity.
            this.DrawTexture(image, new Rectangle(0, 0, image.Width, image.Height), dst, 1.0f);
        }
        public void DrawImage(Texture image, RectangleF dst)
        {
            this.DrawTexture(image, new RectangleF(0, 0, image.Width, image.Height), dst, 1.0f);
        }
        public void DrawImage(Texture image, int dstX, int dstY, int dstWidth, int dstHeight)
        {
            this.DrawImage(image, new Rectangle(dstX, dstY, dstWidth, dstHeight));
        }
        public void DrawImage(Texture image, float dstX, float dstY, float dstWidth, float dstHeight)
        {
            this.DrawImage(image, new RectangleF(dstX, dstY, dstWidth, dstHeight));
        }
        public void DrawImage(Texture image, Rectangle destRect, int srcX, int srcY, int srcWidth, int srcHeight, GraphicsUnit srcUnit)
        {
            this.DrawImage(image, destRect, srcX, srcY, srcWidth, srcHeight, srcUnit, 1.0f);
        }
        public void DrawImage(Texture image, Rectangle destRect, int srcX, int srcY, int srcWidth, int srcHeight, GraphicsUnit srcUnit, float alpha)
        {
            this.DrawTexture(image, new Rectangle(srcX, srcY, srcWidth, srcHeight), destRect, alpha);
        }
        public void DrawImageUnscaled(Texture image, Rectangle dst)
        {
            // The source is the texture's top-left corner with dst's size, so pixels copy one to
            // one. A 100 by 50 dst draws texture pixels (0,0) through (99,49).
            this.DrawImage(image, dst, 0, 0, dst.Width, dst.Height, GraphicsUnit.Pixel);
        }
    }
}
