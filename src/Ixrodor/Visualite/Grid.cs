/*
 * Splits one large image into a row-major array of fixed-size cell canvases, lets callers draw
 * into it, and blits it onto GDI+ Graphics. GridBitmap.Draw replays a drawing action once per tile
 * of a buffer shared through its GridBitmapCache. After each tile, ImportImage copies that tile's
 * whole cells out of the buffer into the grid's cells. On disposal the cells go back to the cache,
 * or are disposed when there is none. The GraphicsExtensions overloads draw the cells through
 * their native Image objects and use Graphics transforms for offset and scaling.
 */
using System;
using System.Drawing;
using Ixrodor.Gfx;

namespace Ixrodor.Visualite
{
	public class GridBitmap : DisposableImpl
	{
		/// <summary>
		/// Row-major, with CellCountX cells per row, so cell (ix, iy) is at index iy * CellCountX +
		/// ix.
		/// </summary>
		internal readonly Canvas[] Cells;
		/// <summary>
		/// Taken from the first cell and used for every cell.
		/// </summary>
		internal readonly Size CellSize;
		private readonly GridBitmapCache Cache;

		public readonly int Width;
		public readonly int Height;

		/// <summary>
		/// Ceiling division: 100 pixels in 32-pixel cells gives (100 + 31) / 32 = 4.
		/// </summary>
		public static int CalcCount(int total, int divider)
		{
			return (total + divider - 1)/divider;
		}
		/// <summary>
		/// Rounds total up to a multiple of alignment, e.g. 100 with 32 gives 128.
		/// </summary>
		public static int AlignSize(int total, int alignment)
		{
			return CalcCount(total, alignment)*alignment;
		}
		// the whole cells that a buffer holds, at least one
		private static int CalcWholeCount(int total, int divider)
		{
			// Floor division, so 300 / 64 gives 4, and a buffer narrower than one cell still
			// counts as 1.
			return Math.Max(1, total/divider);
		}

		public GridBitmap(int width, int height, Canvas[] cells, GridBitmapCache cache)
		{
			// The first cell supplies CellSize, so an empty array is rejected.
			if(cells == null || cells.Length == 0) throw new ArgumentException();
			
			this.Cache = cache;

			this.Width = width;
			this.Height = height;

			this.Cells = cells;
			this.CellSize = cells[0].Size;
		}
		protected override void DisposeImpl()
		{
			// With no cache the grid owns its cells outright; otherwise they are handed back for
			// reuse.
			if(this.Cache == null)
			{
				foreach(Canvas cell in this.Cells) cell.Dispose();
			}
			else
			{
				foreach(Canvas cell in this.Cells) this.Cache.ReturnBitmap(cell);
			}
		}

		public Size Size{ get{ return new Size(this.Width, this.Height); } }

		public int CellWidth{ get{ return this.CellSize.Width; } }
		public int CellHeight{ get{ return this.CellSize.Height; } }

		public int CellCountX{ get{ return GridBitmap.CalcCount(this.Width, this.CellSize.Width); } }
		public int CellCountY{ get{ return GridBitmap.CalcCount(this.Height, this.CellSize.Height); } }

		public void Draw(Action<Context> action)
		{
			// An empty grid is neither drawn nor copied.
			if(this.Width == 0 || this.Height == 0) return;

			// The cache hands every grid the same canvas whatever size is asked for, so it stays
			// locked while this grid draws into it and reads back from it.
			Canvas bitmap = this.Cache.GetBufferBitmap(this.Width, this.Height);
			lock(bitmap)
			{
				// A buffer unit is the largest block of whole cells that fits in the buffer: a
				// 300x200 buffer with 64x64 cells gives 4x3 cells, a 256x192 unit.
				int bufferUnitCountX = CalcWholeCount(bitmap.Width, this.CellWidth);
				int bufferUnitCountY = CalcWholeCount(bitmap.Height, this.CellHeight);
				int bufferUnitWidth = bufferUnitCountX * this.CellWidth;
				int bufferUnitHeight = bufferUnitCountY * this.CellHeight;
				
				// Walks the grid in unit-sized tiles; with Width 600 and a 256 unit, rx goes 600,
				// 344, 88 and ix 0, 1, 2, so the last tile is partial.
				for(int ry = this.Height, iy = 0; ry > 0; iy++, ry -= bufferUnitHeight)
				{
					for(int rx = this.Width, ix = 0; rx > 0; ix++, rx -= bufferUnitWidth)
					{
						using(Surface sf = bitmap.CreateSurface())
						using(Context g = sf.BeginDraw())
						{
							int clipleft = ix * bufferUnitWidth;
							int cliptop = iy * bufferUnitHeight;
							// The tile's pixel offset within the whole grid goes to SetOrigin, so
							// the same action is replayed for each tile with only the origin
							// changed.
							g.SetOrigin(clipleft, cliptop);
							action(g);
						}

						// Tile (ix, iy) starts at cell column ix * bufferUnitCountX and cell row
						// iy * bufferUnitCountY.
						this.ImportImage(bitmap, ix * bufferUnitCountX, iy * bufferUnitCountY);
					}
				}
			}
		}

		private void ImportImage(Canvas bitmap, int ix0, int iy0)
		{
			int ixcount = this.CellCountX;
			int iycount = this.CellCountY;
			// Limits the copy to the cells left in the grid: with 10 columns and 4 per buffer, the
			// tile starting at column 8 copies only 2.
			int ixmax = Math.Min(ixcount - ix0, CalcWholeCount(bitmap.Width, this.CellWidth));
			int iymax = Math.Min(iycount - iy0, CalcWholeCount(bitmap.Height, this.CellHeight));

			Size cellsize = new Size(this.CellWidth, this.CellHeight);
			Rectangle cellBounds = new Rectangle(Point.Empty, cellsize);

			for(int iy = iy0; iy < iy0 + iymax; iy++)
			{
				for(int ix = ix0; ix < ix0 +ixmax; ix++)
				{
					Rectangle cellSource = new Rectangle();
					// The source is the cell's place inside the buffer, counted from the tile's
					// first cell.
					cellSource.X = (ix - ix0) * this.CellWidth;
					cellSource.Y = (iy - iy0) * this.CellHeight;
					cellSource.Size = cellsize;

					Canvas cell = this.Cells[iy * ixcount + ix];
					using(Surface cellsurface = cell.CreateSurface())
					{
						Texture tex = cellsurface.CreateTexture(bitmap);
						using(Context g = cellsurface.BeginDraw())
						{
							// Cells may come reused from the pool, so each is cleared before the
							// buffer region is drawn into it.
							g.Clear();
							g.DrawTexture(tex, cellSource, cellBounds, 1.0f);
						}
					}
				}
			}
		}
	}

	// ---------------------------------------------------------------

	public static partial class GraphicsExtensions
	{
		/// <summary>
		/// Draws every cell at its grid position at 1:1 under the current transform; the last
		/// column and row are cropped to Width and Height, e.g. Width 100 with 32-pixel cells
		/// leaves a 4-pixel last column (100 - 3 * 32).
		/// </summary>
		public static void DrawImage(this Graphics g, GridBitmap self, System.Drawing.Imaging.ImageAttributes ia)
		{
			for(int iy = 0; iy < self.CellCountY; iy++)
			{
				for(int ix = 0; ix < self.CellCountX; ix++)
				{
					// NativeObject is cast to a GDI+ Image, so the cells must be backed by Image
					// objects.
					Image cell = (Image)self.Cells[iy * self.CellCountX + ix].NativeObject;
					int w = Math.Min(self.CellWidth, self.Width - ix * self.CellWidth);
					int h = Math.Min(self.CellHeight, self.Height - iy * self.CellHeight);
					Rectangle dst = new Rectangle(ix * self.CellWidth, iy * self.CellHeight, w, h);
					g.DrawImage(cell, dst, 0, 0, w, h, GraphicsUnit.Pixel, ia);
				}
			}
		}

		public static void DrawImage(this Graphics g, GridBitmap self, Rectangle dst, int srcX, int srcY, int srcW, int srcH, GraphicsUnit unit, System.Drawing.Imaging.ImageAttributes ia)
		{
			// Maps the source rectangle onto dst by transform instead of per-cell math: clip to
			// dst, move to its corner, scale by dst size over source size (a 100-pixel source in a
			// 200-pixel dst scales by 2), then shift the source corner to the origin. Restoring
			// the saved state leaves the caller's clip and transform unchanged.
			System.Drawing.Drawing2D.GraphicsState state = g.Save();
			g.IntersectClip(dst);
			g.TranslateTransform(dst.X, dst.Y);
			g.ScaleTransform((float)dst.Width / srcW, (float)dst.Height / srcH);
			g.TranslateTransform(-srcX, -srcY);

			g.DrawImage(self, ia);
			g.Restore(state);
		}

		public static void DrawImage(this Graphics g, GridBitmap self, Rectangle dst, int srcX, int srcY, int srcW, int srcH, GraphicsUnit unit)
		{
			g.DrawImage(self, dst, srcX, srcY, srcW, srcH, unit, null);
		}
		public static void DrawImage(this Graphics g, GridBitmap self, Rectangle dst, Rectangle src)
		{
			g.DrawImage(self, dst, src, null);
		}
		public static void DrawImage(this Graphics g, GridBitmap self, Rectangle dst, Rectangle src, System.Drawing.Imaging.ImageAttributes ia)
		{
			g.DrawImage(self, dst, src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel, ia);
		}
		/// <summary>
		/// Draws the whole grid unscaled with its top-left corner at (dstX, dstY).
		/// </summary>
		public static void DrawImage(this Graphics g, GridBitmap self, int dstX, int dstY, System.Drawing.Imaging.ImageAttributes ia)
		{
			System.Drawing.Drawing2D.GraphicsState state = g.Save();
			g.TranslateTransform(dstX, dstY);
			g.DrawImage(self, ia);
			g.Restore(state);
		}
	}
}
