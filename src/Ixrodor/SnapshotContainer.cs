/*
 * Base for objects that build snapshots and keep them in a SnapshotCollection. Only snapshots
 * built without an error are stored. Subclasses supply both a callback builder and a blocking
 * builder.
 */
namespace Ixrodor
{
	public abstract class SnapshotContainer<T> where T : Snapshot
	{
		public SnapshotContainer()
		{
			this.snapshots = new SnapshotCollection<T>(this);
		}
		protected readonly SnapshotCollection<T> snapshots;

		public bool HasSnapshot { get { return this.snapshots.HasSnapshot; } }
		public int SnapshotCount { get { return this.snapshots.Count; } }
		public T LatestSnapshot { get { return this.snapshots.Latest; } }
		public T[] GetSnapshots() { return this.snapshots.GetSnapshots(); }
		public T GetSnapshot(int index) { return this.snapshots[index]; }

		public event SnapshotEventHandler<T> OnUpdated
		{
			add { this.snapshots.OnUpdatedLatestSnapshot += value; }
			remove { this.snapshots.OnUpdatedLatestSnapshot -= value; }
		}

		public void CreateSnapshot(SnapshotHandler<T> handler)
		{
			// The handler always receives the result and the error, but the result is stored only
			// when no error was reported.
			this.CreateSnapshotImpl((result, ex) => {
				if (ex == null)
					this.snapshots.AddSnapshot(result);
				handler.Invoke(result, ex);
			});
		}

		/// <summary>
		/// Answers at once from the cache when possible; otherwise it builds a snapshot, which is
		/// stored on success.
		/// </summary>
		public void QueryLatestSnapshot(SnapshotHandler<T> handler)
		{
			if (snapshots.HasSnapshot)
			{
				handler.Invoke(this.snapshots.Latest, null);
			}
			else
			{
				this.CreateSnapshot(handler);
			}
		}

		protected abstract void CreateSnapshotImpl(SnapshotHandler<T> handler);

		protected abstract T CreateSnapshotImpl();
		/// <summary>
		/// If the builder throws, nothing is stored and the exception reaches the caller.
		/// </summary>
		public T CreateSnapshot()
		{
			var snapshot = this.CreateSnapshotImpl();
			this.snapshots.AddSnapshot(snapshot);
			return snapshot;
		}

		/// <summary>
		/// Any failure while building gives null instead of an exception.
		/// </summary>
		public T QueryLatestSnapshot()
		{
			if (this.snapshots.HasSnapshot)
				return this.snapshots.Latest;
			try {
				return this.CreateSnapshot();
			}
			catch {
				return null;
			}
		}
	}
}
