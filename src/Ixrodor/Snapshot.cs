/*
 * Base for snapshots, stamped with Chronos.UtcNow when created.
 */
using System;

namespace Ixrodor
{
	public abstract class Snapshot
	{
		public readonly DateTime Timestamp = Chronos.UtcNow;
		protected Snapshot(){}
	}
}
