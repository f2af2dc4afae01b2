using System;
using System.Threading;

namespace Ixrodor
{
	/// <summary>
	/// IDisposableの実装を補助する
	/// </summary>
	public abstract class DisposableImpl : IDisposable
	{
		// inherited class MUST release all resources in this method
		protected abstract void DisposeImpl();

		/// <summary>
		/// デストラクタ
		/// </summary>
		~DisposableImpl()
		{
			// Boehm GCを利用する限りにおいて、既に開放されているインスタンスの操作は
			// あり得ないと考えてよい。
			Dispose();
		}

		/// <summary>
		/// 開放されているか
		/// </summary>
		public bool Disposed
		{
			// This becomes true as soon as Dispose starts, before DisposeImpl has finished.
			get { return Thread.VolatileRead(ref disposing) != 0; }
		}

		private int disposing = 0;

		/// <summary>
		/// 要らなくなった資産を廃棄する
		/// </summary>
		public void Dispose()
		{
			// Only the first caller runs DisposeImpl. Later calls, including the finalizer's, do
			// nothing.
			if (Interlocked.CompareExchange(ref disposing, 1, 0) == 0)
			{
				try
				{
					DisposeImpl();
					// This is reached only if DisposeImpl returned normally. On an exception the
					// flag stays set, so cleanup is never retried.
					GC.SuppressFinalize(this);
				}
				catch (Exception x)
				{
					// This logic is used for release-unmanaged-resources. We should not have exception...
					Console.WriteLine("Dispose Failed: {0} ({1})", x.Message, GetType().FullName);
				}
			}
		}
	}
}
