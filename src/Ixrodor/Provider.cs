/*
 * Supplies board menus, either through a callback or by blocking, and records each menu as a
 * provider snapshot.
 */
using System;
using System.Threading;
using DiFramework;

namespace Ixrodor
{

	[Injection]
	public abstract class Provider : SnapshotContainer<ProviderSnapshot>
	{
		[Injection]
		static readonly Provider[] providers = new Provider[0];
		public static Provider[] Providers { get { return providers; } }

		public abstract string Title{get;}

		public void CreateBoardMenu(BoardMenuHandler handler)
		{
			this.CreateBoardMenuImpl(handler);
		}
		protected abstract void CreateBoardMenuImpl(BoardMenuHandler handler);

		/// <summary>
		/// Blocks the calling thread on an event until the callback reports. If an error was
		/// reported it is rethrown; otherwise the menu is returned.
		/// </summary>
		public BoardInfo[] CreateBoardMenu()
		{
			BoardInfo[] result = null;
			Exception ex = null;
			using (var signal = new ManualResetEvent(false))
			{
				this.CreateBoardMenuImpl((BoardInfo[] menu, Exception error) => {
						result = menu;
						ex = error;
						signal.Set();
					});
				signal.WaitOne();
			}
			if (ex != null) {
				throw ex;
			}
			return result;
		}

		protected sealed override void CreateSnapshotImpl(SnapshotHandler<ProviderSnapshot> handler)
		{
			this.CreateBoardMenuImpl((BoardInfo[] result, Exception error) => {
				// The snapshot is built even when an error is reported; a null menu becomes an
				// empty board list.
				handler.Invoke(new ProviderSnapshot(result), error);
			});
		}
		protected override ProviderSnapshot CreateSnapshotImpl()
		{
			return new ProviderSnapshot(this.CreateBoardMenu());
		}
	}
}
