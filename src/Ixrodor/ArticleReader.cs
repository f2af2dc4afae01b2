/*
 * Fetches new comments asynchronously through a callback. The blocking overload waits on a
 * ManualResetEvent until the callback runs, then rethrows any error it received.
 */
using System;
using System.Threading;

namespace Ixrodor {
	public abstract class ArticleReader : DisposableImpl {

		public abstract void Reset();

		public abstract void GetNewComments<T>(CommentArchiveHandler<T> handler, T state);

		public CommentArchive GetNewComments() {
			CommentArchive archive = null;
			Exception ex = null;

			using (var signal = new ManualResetEvent(false)) {
				this.GetNewComments<int>((result, error, state) => {
					archive = result;
					ex = error;
					signal.Set();
				}, 0);
				signal.WaitOne();
			}

			if (ex != null) throw ex;
			return archive;
		}

	}

}
