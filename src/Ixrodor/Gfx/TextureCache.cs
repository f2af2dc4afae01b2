/*
 * Pools textures made from one surface so callers can reuse one at least as large as requested.
 * LeaseTexture asks the cache for an entry passing IsSuitable and creates a new texture from the
 * surface when none matches. ReturnTexture hands the texture back to the cache, and both methods
 * adjust a lease counter.
 */
using System;
using System.Threading;

namespace Ixrodor.Gfx
{
	public sealed class TextureCache : DisposableImpl
	{
		private struct CacheEntry : IDisposable
		{
			public readonly Texture Texture;
			public readonly int Width;
			public readonly int Height;

			public CacheEntry(Texture texture)
			{
				this.Texture = texture;
				// The size is copied when the entry is built, so IsSuitable compares these stored
				// values.
				this.Width = texture.Width;
				this.Height = texture.Height;
			}

			public void Dispose()
			{
				this.Texture.Dispose();
			}
		}

		private readonly CacheList<CacheEntry> cache;
		private readonly Surface refsurface;

		private int leasing;


		public TextureCache(Surface surface)
		{
			this.cache = new CacheList<CacheEntry>(TimeSpan.FromSeconds(300), 64, "CACHE:TEXTURE");
			this.refsurface = surface;
		}

		protected override void DisposeImpl()
		{
			this.cache.Dispose();
		}

		public Surface MasterSurface
		{
			get { return this.refsurface; }
		}

		public Texture LeaseTexture(int minWidth, int minHeight)
		{
			Interlocked.Increment(ref this.leasing);

			CacheEntry found;
			// A 256x128 request accepts a 512x128 entry, so a caller may get a larger texture than
			// asked for.
			if (this.cache.PopLatest(entry => IsSuitable(entry, minWidth, minHeight), out found))
				return found.Texture;
			else
				return this.refsurface.CreateTexture(minWidth, minHeight);
		}

		private bool IsSuitable(CacheEntry entry, int minWidth, int minHeight)
		{
			if (entry.Width < minWidth)
				return false;
			if (entry.Height < minHeight)
				return false;
			return true;
		}

		public void ReturnTexture(Texture texture)
		{
			Interlocked.Decrement(ref this.leasing);

			// After disposal the texture is released here instead of being added to a cache that
			// is already disposed.
			if (this.Disposed)
				texture.Dispose();
			else
				this.cache.Add(new CacheEntry(texture));
		}
	}
}
