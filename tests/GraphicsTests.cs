/*
 * Draws on GDI-backed canvases and reads the pixels back through Snap to check shapes, transforms,
 * textures, text, shared resources and the texture cache. Each test makes a surface with Sf,
 * begins drawing to get a context, draws, and compares pixels with Is by full ARGB value, so alpha
 * counts. The disposal tests check that brushes, toolkits and fonts go with the surface or device
 * that owns them, and that the cache disposes textures it keeps or gets back after closing.
 */
using System;
using System.Drawing;
using Ixrodor.Gfx;
using Ixrodor.Gfx.Gdi;
using Ixrodor.Win32;
using Xunit;

namespace Ixrodor.Tests
{
	public class GraphicsTests
	{
		// What a context's canvas holds, read as a caller would: the bitmap GetDC selects into its DC.
		internal static Bitmap Snap(Context g)
		{
			// Selecting a null handle returns the bitmap held by the DC, and reselecting it puts
			// it back before it is copied. ReleaseDC runs even when the copy fails.
			IntPtr dc = g.GetDC(), hb = Gdi32.SelectObject(dc, IntPtr.Zero);
			Gdi32.SelectObject(dc, hb);
			try { return Image.FromHbitmap(hb); } finally { g.ReleaseDC(); }
		}
		internal static void Is(Color c, Bitmap b, int x, int y) => Assert.Equal(c.ToArgb(), b.GetPixel(x, y).ToArgb());
		static Surface Sf(int w, int h) => new GdiDevice().CreateCanvas(w, h).CreateSurface();

		[Fact]
		public void DrawsShapesOnACanvas()
		{
			var sf = Sf(32, 32);
			var g = sf.BeginDraw();
			var pen = sf.CreatePen(Color.Blue, 1);
			// Clear with four ones fills opaque white, while Clear() leaves alpha 0.
			g.Clear(1, 1, 1, 1);
			g.Fill(sf.CreateBrush(Color.Red), new Rectangle(2, 2, 8, 8));
			g.DrawRectangle(pen, new Rectangle(16, 16, 10, 10));
			g.DrawLine(pen, new Point(0, 30), new Point(31, 30));
			var b = Snap(g);
			Is(Color.Red, b, 5, 5);
			Is(Color.White, b, 12, 5);
			// DrawRectangle draws only the outline: edge x = 16 is blue, the inside (21, 21) stays
			// white.
			Is(Color.Blue, b, 16, 20);
			Is(Color.White, b, 21, 21);
			Is(Color.Blue, b, 10, 30);
			g.Clear();
			Assert.Equal(0, Snap(g).GetPixel(5, 5).A);
		}

		[Fact]
		public void TransformsMoveWhatIsDrawn()
		{
			var sf = Sf(40, 40);
			var g = sf.BeginDraw();
			var red = sf.CreateSharedBrush(Color.Red);
			g.TranslateTransform(5, 5);
			g.SetOrigin(10, 20);     // (10, 20) at the corner, the shift before dropped
			// After SetOrigin the earlier translate is gone, so this lands at (0, 0) and (6, 6)
			// stays empty.
			g.FillRectangle(red, new Rectangle(10, 20, 4, 4));
			g.ResetTransform();
			g.ScaleTransform(2, 2);
			// Scale 2 maps (10, 10, 2, 2) to (20, 20, 4, 4), so (23, 23) is red and (11, 11)
			// empty.
			g.FillRectangle(red, new RectangleF(10, 10, 2, 2));
			g.ResetTransform();
			g.RotateTransform(90);   // (x, y) to (-y, x)
			// Rotating 90° maps (30, -10) to (10, 30), and the square covers about x 8–10, y
			// 30–32, hence pixel (9, 31).
			g.FillRectangle(red, new Rectangle(30, -10, 2, 2));
			var b = Snap(g);
			Is(Color.Red, b, 1, 1);
			Is(Color.Red, b, 23, 23);
			Is(Color.Red, b, 9, 31);
			Assert.Equal(0, b.GetPixel(6, 6).A + b.GetPixel(11, 11).A);
		}

		[Fact]
		public void TexturesAndCanvasesFromImagesCopyPixels()
		{
			var src = new Bitmap(8, 4);
			for (int x = 0; x < 8; x++) for (int y = 0; y < 4; y++) src.SetPixel(x, y, x < 4 ? Color.Red : Color.Blue);
			var cv = new GdiDevice().CreateCanvas(src);
			var g = cv.CreateSurface().BeginDraw();
			Is(Color.Blue, Snap(g), 6, 1);
			g.Clear();
			Is(Color.Red, src, 0, 0);   // the caller's image stays as it was
			var sf = Sf(40, 40);
			var tex = sf.CreateTexture(src);
			g = sf.BeginDraw();
			// The blue right half of src is stretched into 8×8 at the corner. The whole 8×4 image
			// is drawn as 16×8 at x = 10, red then blue. Opacity 0.5 gives alpha near 127.
			g.DrawTexture(tex, new Rectangle(4, 0, 4, 4), new Rectangle(0, 0, 8, 8), 1);
			g.DrawImage(tex, new RectangleF(10, 0, 16, 8));
			g.DrawTexture(tex, new Rectangle(0, 0, 4, 4), new Rectangle(0, 20, 4, 4), 0.5f);
			g.DrawTexture(tex, new RectangleF(0, 0, 4, 4), new RectangleF(10, 20, 4, 4), 0.5f);
			// A texture made from the surface's own canvas copies what is already drawn there, so
			// (31, 31) repeats the blue at (1, 1).
			g.DrawImageUnscaled(sf.CreateTexture(sf.Canvas), new Rectangle(30, 30, 8, 8));
			var b = Snap(g);
			Is(Color.Blue, b, 2, 2);
			Is(Color.Red, b, 13, 4);
			Is(Color.Blue, b, 23, 4);
			Assert.InRange(b.GetPixel(1, 21).A, 120, 135);
			Assert.InRange(b.GetPixel(11, 21).A, 120, 135);
			Is(Color.Blue, b, 31, 31);
		}

		[Fact]
		public void TextIsMeasuredAndDrawnWithEdges()
		{
			var dev = new GdiDevice();
			var sf = Sf(120, 40);
			var g = sf.BeginDraw();
			var f = dev.CreateTextFormat("DejaVu Sans", FontWeight.Normal, 16);
			var bold = dev.CreateTextFormat("DejaVu Sans", FontWeight.Bold, 16);
			Assert.Equal(FontWeight.Normal, f.Weight);
			Assert.Equal(FontWeight.Bold, bold.Weight);
			Assert.True(f.Height > 16);
			var one = f.MeasureText("MM");
			Assert.True(f.MeasureText("MMMM").Width > one.Width * 1.5 && bold.MeasureText("MM").Width > one.Width);
			g.DrawEdgedText("MM", f, sf.Toolkit.WhiteBrush, sf.Toolkit.RedBrush, 4, 4, 2);
			var b = Snap(g);
			int white = 0, red = 0;   // white inside the measured box, red around it
			for (int x = 0; x < 120; x++) for (int y = 0; y < 40; y++)
			{
				int c = b.GetPixel(x, y).ToArgb();
				// A white pixel past the measured width adds 999, so any one breaks the < 999
				// bound.
				white += c != -1 ? 0 : x < 4 + one.Width ? 1 : 999;
				red += c == Color.Red.ToArgb() ? 1 : 0;
			}
			Assert.True(white > 20 && white < 999 && red > 20);
		}

		[Fact]
		public void SharedBrushesAndToolkitsLiveWithTheirOwner()
		{
			var dev = new GdiDevice();
			var sf = dev.CreateCanvas(4, 4).CreateSurface();
			// Shared brushes and pens are cached per color: the same color returns the same
			// object.
			var brush = sf.CreateSharedBrush(Color.Red);
			Assert.Same(brush, sf.CreateSharedBrush(Color.Red));
			Assert.NotSame(brush, sf.CreateSharedBrush(Color.Blue));
			Assert.Same(sf.CreateSharedPen(Color.Red), sf.CreateSharedPen(Color.Red));
			var kit = sf.Toolkit;
			Assert.Same(kit, sf.Toolkit);
			var font = dev.Toolkit.MessageFont;
			Assert.Equal(16, font.SizeInPoints);   // its family falls back where it is missing
			sf.Dispose();
			dev.Dispose();
			// Disposing the surface and device disposes the shared brush, the toolkit's brushes
			// and the message font. A disposed device refuses Toolkit.
			Assert.True(brush.Disposed && kit.BlackBrush.Disposed && font.Disposed);
			dev = new GdiDevice();
			dev.Dispose();
			Assert.Throws<ObjectDisposedException>(() => dev.Toolkit);
		}

		[Fact]
		public void TextureCacheReusesAReturnedTexture()
		{
			var cache = new TextureCache(Sf(4, 4));
			// A returned 16×8 texture is leased again for any request it can hold, such as 10×8.
			var t = cache.LeaseTexture(16, 8);
			cache.ReturnTexture(t);
			Assert.Same(t, cache.LeaseTexture(10, 8));
		}

		[Fact]
		public void TextureCacheLeasesOnlyLargeEnoughAndDisposesWhenClosed()
		{
			var cache = new TextureCache(Sf(4, 4));
			Texture big = cache.LeaseTexture(16, 16), wide = cache.LeaseTexture(16, 4), late = cache.LeaseTexture(1, 1);
			cache.ReturnTexture(big);
			cache.ReturnTexture(wide);
			Assert.Same(big, cache.LeaseTexture(4, 8));   // the latest, wide, is too short
			var fresh = cache.LeaseTexture(4, 20);        // none is tall enough
			Assert.True(fresh != wide && fresh.Height == 20);
			// Closing disposes pooled textures, and a texture returned after closing is disposed
			// at once.
			cache.Dispose();
			Assert.True(wide.Disposed);
			cache.ReturnTexture(late);
			Assert.True(late.Disposed);
		}
	}
}
