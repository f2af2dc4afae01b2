/*
 * Tests the Visualite layer. It covers grid bitmaps that split an image into cached cells, the
 * cache that leases and reuses canvases, and the Visualet tree with its child ordering, queued
 * children, layout, painting, disposal and hit testing. Drawing goes through the GDI device, and
 * GraphicsTests helpers read the pixels back. A test Visualet writes draw, mouse and disposal
 * calls to a shared log, which the constructor clears.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Ixrodor.Gfx;
using Ixrodor.Gfx.Gdi;
using Ixrodor.Visualite;
using Xunit;
using static Ixrodor.Tests.GraphicsTests;

namespace Ixrodor.Tests
{
	public class VisualiteTests
	{
		/// <summary>
		/// Each 16-pixel block gets its own colour, so a pixel shows which block it came from.
		/// </summary>
		static Color Block(int x, int y) => Color.FromArgb(255, 40 + x * 50, 40 + y * 60, 200);

		// A grid of 16x16 cells drawn through a buf x buf buffer, each 16-pixel block in its colour.
		static Bitmap Blocks(int buf, int w, int h, Action<Graphics, GridBitmap> put)
		{
			// The 1x1 canvas only serves to make brushes. The grid is leased from a cache of 16x16
			// cells backed by buf by buf buffers.
			var bmp = new Bitmap(64, 64);
			var dev = new GdiDevice();
			var sf = dev.CreateCanvas(1, 1).CreateSurface();
			var grid = new GridBitmapCache(dev, 16, 16, buf, buf).LeaseBitmap(w, h);
			grid.Draw(c => { for (int x = 0; x < w; x += 16) for (int y = 0; y < h; y += 16) c.Fill(sf.CreateSharedBrush(Block(x / 16, y / 16)), new Rectangle(x, y, 16, 16)); });
			using (var g = Graphics.FromImage(bmp)) put(g, grid);
			return bmp;
		}

		[Fact]
		public void GridDrawsIntoCells()
		{
			// Pixel (36, 18) lies in block (2, 1) of the 40x20 grid, and pixels past its right or
			// bottom edge stay transparent.
			var b = Blocks(64, 40, 20, (g, grid) => g.DrawImage(grid, (ImageAttributes)null));
			Is(Block(2, 1), b, 36, 18);
			Is(Block(0, 0), b, 1, 1);
			Assert.Equal(0, b.GetPixel(44, 10).A + b.GetPixel(10, 24).A);
		}

		[Fact]
		public void GridBiggerThanItsBufferDrawsEveryBlock()
		{
			foreach (var buf in new[] { 32, 40 }) // 40: not a multiple of the cell size
			{
				// Each block centre (x*16+8, y*16+8) must match, even when one buffer cannot hold
				// the whole grid.
				var b = Blocks(buf, 64, 48, (g, grid) => g.DrawImage(grid, (ImageAttributes)null));
				for (int x = 0; x < 4; x++) for (int y = 0; y < 3; y++) Is(Block(x, y), b, x * 16 + 8, y * 16 + 8);
			}
		}

		[Fact]
		public void GridDrawImageDrawsWhereTheCallerAsks()
		{
			// Drawn at (5, 3), pixel (18, 17) is grid point (13, 14) in block (0, 0), and (36, 34)
			// is (31, 31) in block (1, 1).
			var b = Blocks(32, 32, 32, (g, grid) => g.DrawImage(grid, 5, 3, null));
			Is(Block(0, 0), b, 18, 17);
			Is(Block(1, 1), b, 36, 34);
			Assert.Equal(0, b.GetPixel(4, 2).A);
			// The 16x32 source strip at x 16 shrinks into an 8x16 target at (40, 8), halving both
			// axes. So (44, 12) maps to source (24, 8) in block (1, 0), and (44, 20) maps to (24,
			// 24) in block (1, 1).
			b = Blocks(32, 32, 32, (g, grid) => g.DrawImage(grid, new Rectangle(40, 8, 8, 16), new Rectangle(16, 0, 16, 32)));
			Is(Block(1, 0), b, 44, 12);
			Is(Block(1, 1), b, 44, 20);
			Assert.Equal(0, b.GetPixel(50, 12).A + b.GetPixel(38, 6).A);
		}

		[Fact]
		public void GridCellsGoBackToTheCacheOrAreDisposed()
		{
			var dev = new GdiDevice();
			var cache = new GridBitmapCache(dev, 16, 16, 32, 32);
			Canvas pooled = dev.CreateCanvas(16, 16), own = dev.CreateCanvas(16, 16);
			// A grid with a cache gives its canvases back on Dispose, and they live until the
			// cache is disposed. A grid without one disposes them, and a zero-width grid never
			// calls the drawing callback.
			new GridBitmap(16, 16, new[] { pooled }, cache).Dispose();
			var empty = new GridBitmap(0, 16, new[] { own }, null);
			empty.Draw(c => Assert.True(false));
			empty.Dispose();
			Assert.True(own.Disposed && !pooled.Disposed);
			cache.Dispose();
			Assert.True(pooled.Disposed);
		}

		[Fact]
		public void BitmapCacheReusesLargeEnoughBitmaps()
		{
			var cache = new BitmapCache(new GdiDevice());
			Canvas a = cache.LeaseBitmap(16, 8), b = cache.LeaseBitmap(8, 16);
			cache.ReturnBitmap(a);
			cache.ReturnBitmap(b);
			Assert.Same(a, cache.LeaseBitmap(12, 4));   // the latest, b, is too narrow
			// Neither pooled bitmap is 20 wide, so a new one of exactly that size is made, and b,
			// still pooled, serves the 1x1 lease.
			Assert.Equal(new Size(20, 4), cache.LeaseBitmap(20, 4).Size);
			Assert.Same(b, cache.LeaseBitmap(1, 1));
			cache.ReturnBitmap(a);
			// Clear disposes pooled bitmaps, and after the cache is disposed, a returned bitmap is
			// disposed at once.
			cache.Clear();
			Assert.True(a.Disposed);
			cache.Dispose();
			cache.ReturnBitmap(b);
			Assert.True(b.Disposed);
		}

		// A Visualet of the test's own that logs what reaches it.

		static readonly List<string> Log = new List<string>();
		public VisualiteTests() { Log.Clear(); }

		/// <summary>
		/// The bounding box is relative to the parent. Layout, hit type and mouse answers come from
		/// the public fields, and Binds counts BindSurface calls.
		/// </summary>
		class V : Visualet
		{
			readonly string name;
			public Color Fill = Color.Red;
			public bool Layout = true, Handles = true;
			public int Itype = -1, Binds;
			public V(string name, int x = 0, int y = 0, int w = 1, int h = 1) { this.name = name; BoundingBox = new Rectangle(x, y, w, h); }
			protected override void BindSurface(Device d, Canvas c, Surface s) => Binds++;
			protected override bool LayoutSelf(Visualet mother, long time) => Layout;
			protected override int GetInteractionTypeAt(int x, int y) => Itype;
			public override bool OnMouseButtonDown(Form f, int x, int y, MouseButtons b) => Hit("down", x, y, b);
			public override bool OnMouseButtonUp(Form f, int x, int y, MouseButtons b) => Hit("up", x, y, b);
			public override bool OnMouseDoubleClick(Form f, int x, int y, MouseButtons b) => Hit("dbl", x, y, b);
			bool Hit(string what, int x, int y, MouseButtons b) { Log.Add($"{name} {what} {b} {x},{y}"); return Handles; }
			protected override void Draw(DrawContext c) { Log.Add($"{name} {c.CursorPos.X},{c.CursorPos.Y}"); c.Context.Fill(c.Surface.CreateSharedBrush(Fill), ContentBox); }
			protected override void DisposeSelf() => Log.Add(name + " gone");
		}

		// Paints a tree with the cursor at (20, 20) and gives back the pixels.
		static Bitmap Paint(Visualet root)
		{
			var dev = new GdiDevice();
			var cv = dev.CreateCanvas(64, 64);
			var sf = cv.CreateSurface();
			root.Paint(dev, cv, sf, PointF.Empty, new Point(20, 20), 0, false);
			return Snap(sf.BeginDraw());
		}

		[Fact]
		public void VisualetTreePaintsChildrenInOrder()
		{
			var root = new V("root", 0, 0, 64, 64) { Fill = Color.White };
			var a = new V("a", 8, 8, 32, 32);
			a.AddChild(0, new V("aa", 4, 4, 8, 8) { Fill = Color.Blue });
			root.AddChild(1, a);
			root.AddChild(0, new V("b", 32, 32, 16, 16) { Fill = Color.Green });
			var b = Paint(root);
			// Children paint after their parent, lower keys first, each logging the cursor in its
			// own coordinates: 20-32 = -12, 20-8 = 12, 12-4 = 8. Where a and b overlap, at (38,
			// 38), a is painted later and shows red.
			Assert.Equal(new[] { "root 20,20", "b -12,-12", "a 12,12", "aa 8,8" }, Log);
			Is(Color.Blue, b, 13, 19);
			Is(Color.Red, b, 38, 38);
			Is(Color.Green, b, 42, 42);
			Is(Color.White, b, 2, 50);
		}

		[Fact]
		public void PaintDropsChildrenThatFailLayout()
		{
			var root = new V("root");
			// A child whose LayoutSelf returns false is disposed and removed without being drawn.
			root.AddChild(0, new V("z") { Layout = false });
			Paint(root);
			Assert.Equal(new[] { "root 20,20", "z gone" }, Log);
			Assert.Equal(0, root.ChildCount);
		}

		[Fact]
		public void ChildrenKeepTheirOrderAndGoWithTheParent()
		{
			V root = new V("root"), a = new V("a"), b = new V("b"), c = new V("c");
			// The first argument is an ordering key, and equal keys keep arrival order: b (0),
			// then a and c (both 1).
			root.AddChild(1, a);
			root.AddChild(0, b);
			root.AddChild(1, c);
			root.EnqueueChild(0, new V("q"));
			Assert.Equal(new Visualet[] { b, a, c }, root.Children);
			Assert.Same(root, c.Parent);
			// Dispose runs the children from last to first, then the queued children, then the
			// parent. Children added afterwards are disposed on arrival.
			root.Dispose();
			root.AddChild(0, new V("late"));
			root.EnqueueChild(0, new V("later"));
			Assert.Equal(new[] { "c gone", "a gone", "b gone", "q gone", "root gone", "late gone", "later gone" }, Log);
		}

		[Fact]
		public void QueuedChildrenJoinAndAreBoundOnAccept()
		{
			V root = new V("root"), mid = new V("mid"), leaf = new V("leaf"), x = new V("x"), y = new V("y");
			root.AddChild(0, mid);
			mid.AddChild(0, leaf);
			// Queued children stay out of the tree until AcceptNewChildren, called on the root,
			// reaches the leaf. They then join in key order, y (1) before x (2), and are bound.
			leaf.EnqueueChild(2, x);
			leaf.EnqueueChild(1, y);
			Assert.Equal(0, leaf.ChildCount);
			var dev = new GdiDevice();
			var cv = dev.CreateCanvas(8, 8);
			root.AcceptNewChildren(dev, cv, cv.CreateSurface());
			Assert.Equal(new Visualet[] { y, x }, leaf.Children);
			Assert.True(x.Binds > 0 && y.Binds > 0);
		}

		[Fact]
		public void MovesToTheParentsCentreAndSizes()
		{
			V p = new V("p", 100, 50, 100, 50), c = new V("c", 5, 6, 30, 10);
			p.AddChild(0, c);
			// Horizontal centring first: (100 - 30) / 2 = 35, with y staying 6. Then vertical: (50
			// - 10) / 2 = 20, which SizeTo keeps.
			c.MoveToCenterMiddle(true, false);
			Assert.Equal(new Point(35, 6), c.Location);
			c.MoveToCenterMiddle(false, true);
			c.SizeTo(4, 4);
			Assert.Equal(new Rectangle(35, 20, 4, 4), c.BoundingBox);
		}

		static bool Mouse(Visualet v, int msg, int x, int y)
		{
			var m = System.Windows.Forms.Message.Create(IntPtr.Zero, msg, IntPtr.Zero, IntPtr.Zero);
			// Result starts non-zero, so the check shows that a handled message sets it to zero
			// and an unhandled one leaves it.
			m.Result = (IntPtr)1;
			bool handled = v.ProcessMouseMessage(null, x, y, ref m);
			Assert.Equal(handled, m.Result == IntPtr.Zero);
			return handled;
		}

		[Fact]
		public void PointsGoToTheTopMostChildUnderThem()
		{
			V root = new V("root", 0, 0, 64, 64) { Itype = 0 }, a = new V("a", 8, 8, 16, 16) { Itype = 1 };
			V b = new V("b", 16, 16, 16, 16) { Handles = false }, bb = new V("bb", 4, 4, 4, 4) { Itype = 2 };
			root.AddChild(0, a);
			root.AddChild(1, b);
			b.AddChild(0, bb);
			// bb spans 20 to 24 in root coordinates. At (18, 18), b answers -1, so the point falls
			// through to a beneath it.
			Assert.Equal(new[] { 2, 1, 0 }, new[] { root.QueryInteractionTypeAt(21, 21), root.QueryInteractionTypeAt(18, 18), root.QueryInteractionTypeAt(40, 40) });
			// The messages are 0x201 left down, 0x205 right up, 0x209 middle double click and
			// 0x200 move. b logs the right-button up but declines it, so a gets it next in its own
			// coordinates. The move is handled by nobody.
			Assert.True(Mouse(root, 0x201, 21, 21));
			Assert.True(Mouse(root, 0x205, 18, 18));
			Assert.True(Mouse(root, 0x209, 40, 40));
			Assert.False(Mouse(root, 0x200, 21, 21));
			Assert.Equal(new[] { "bb down Left 1,1", "b up Right 2,2", "a up Right 10,10", "root dbl Middle 40,40" }, Log);
		}
	}
}
