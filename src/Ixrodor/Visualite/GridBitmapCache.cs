/*
 * Pools fixed-size cell canvases and owns one scratch canvas shared by the GridBitmaps it leases.
 * LeaseBitmap builds a grid from enough pooled or new cells to cover the requested size, and each
 * cell a grid gives back returns to the pool. GetBufferBitmap hands every grid the same buffer,
 * which GridBitmap.Draw locks while using it.
 */
using Ixrodor.Gfx;
using System.Drawing;

namespace Ixrodor.Visualite
{
	public class GridBitmapCache : DisposableImpl
	{
		private class GridCellCache : BitmapCache
		{
			public GridCellCache(Device refsurface) : base(refsurface){}

			/// <summary>
			/// This class leases cells of one size only, so any pooled entry is taken without a
			/// size check.
			/// </summary>
			protected override bool IsSuitable(CacheEntry entry, int minWidth, int minHeight)
			{
				return true;
			}
		}

		// ---------------------------------------------------------------

		private readonly BitmapCache cache;
		
		private readonly int cellWidth;
		private readonly int cellHeight;

		private readonly Canvas buffer;
		private readonly int bufWidth;
		private readonly int bufHeight;

		public GridBitmapCache(Device refsurface, int cellWidth, int cellHeight, int bufWidth, int bufHeight)
		{
			this.cache = new GridCellCache(refsurface);

			this.cellWidth = cellWidth;
			this.cellHeight = cellHeight;

			// The device is locked while the buffer canvas is created on it.
			lock(refsurface)
			{
				this.buffer = refsurface.CreateCanvas(bufWidth, bufHeight);
				this.bufWidth = bufWidth;
				this.bufHeight = bufHeight;
			}
		}
		protected override void DisposeImpl()
		{
			this.cache.Dispose();
			this.buffer.Dispose();
		}

		public Device ReferenceBitmap
		{
			get{ return this.cache.ReferenceBitmap; }
		}

		public Canvas CreateCompatibleBitmap(Size size)
		{
			return this.CreateCompatibleBitmap(size.Width, size.Height);
		}
		public Canvas CreateCompatibleBitmap(int width, int height)
		{
			return this.cache.CreateCompatibleBitmap(width, height);
		}

		public GridBitmap LeaseBitmap(Size minSize)
		{
			return this.LeaseBitmap(minSize.Width, minSize.Height);
		}
		public GridBitmap LeaseBitmap(int minWidth, int minHeight)
		{
			// Example: 100x50 with 32x32 cells needs 4 x 2 = 8 cells. A width or height of zero
			// gives an empty array, which the GridBitmap constructor rejects with
			// ArgumentException.
			int cellCountX = GridBitmap.CalcCount(minWidth, this.cellWidth);
			int cellCountY = GridBitmap.CalcCount(minHeight, this.cellHeight);
			Canvas[] cells = new Canvas[cellCountX * cellCountY];
			for(int i = 0; i < cells.Length; i++)
			{
				cells[i] = this.cache.LeaseBitmap(this.cellWidth, this.cellHeight);
			}
			return new GridBitmap(minWidth, minHeight, cells, this);
		}

		internal void ReturnBitmap(Canvas cell)
		{
			this.cache.ReturnBitmap(cell);
		}

		/// <summary>
		/// The requested size is ignored; Draw splits its work into tiles that fit this buffer
		/// instead.
		/// </summary>
		internal Canvas GetBufferBitmap(int minWidth, int minHeight)
		{
			return this.buffer;
		}
	}
}
