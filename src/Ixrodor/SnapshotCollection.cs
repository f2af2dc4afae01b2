/*
 * Keeps the ten most recent snapshots, newest first, and raises an event each time one is added.
 */
using System;
using System.Collections.Generic;

namespace Ixrodor
{

	public class SnapshotCollection<T> where T : Snapshot
	{
		private readonly SnapshotContainer<T> container;
		private readonly LinkedList<T> list = new LinkedList<T>();
		private T latest = default(T);
		public event SnapshotEventHandler<T> OnUpdatedLatestSnapshot;

		public SnapshotCollection(SnapshotContainer<T> container)
		{
			this.container = container;
		}

		public bool HasSnapshot { get { return latest != null; } }
		public int Count { get { return list.Count; } }
		public T Latest { get { return latest; } }
		/// <summary>
		/// Index 0 is the newest snapshot; the list is walked from the front under the lock.
		/// </summary>
		public T this[int index]
		{ get {
			if (index < 0 || index >= list.Count) throw new ArgumentOutOfRangeException();
			lock (list) {
				var node = list.First;
				while (index-- > 0)
					node = node.Next;
				return node.Value;
			}
		} }

		public T[] GetSnapshots()
		{
			return list.ToArrayLocked();
		}


		public void AddSnapshot(T snapshot)
		{
			lock (list)
			{
				list.AddFirst(snapshot);
				// With an eleventh snapshot, the oldest is removed.
				if (list.Count > 10)
					list.RemoveLast();
			}
			this.latest = snapshot;
			var e = this.OnUpdatedLatestSnapshot;
			// The event sender is the owning container, not this collection.
			if (e != null) e.Invoke(container, snapshot);
		}
	}
}
