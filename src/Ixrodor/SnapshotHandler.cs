/*
 * Callback types for snapshot results and for snapshots announced by a container.
 */
using System;

namespace Ixrodor {
	public delegate void SnapshotHandler<T>(T result, Exception exception);

	public delegate void SnapshotEventHandler<T>(SnapshotContainer<T> container, T snapshot) where T : Snapshot;

}
