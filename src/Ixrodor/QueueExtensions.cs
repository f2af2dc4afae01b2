/*
 * Wraps Queue operations in a lock on the queue itself, so they only exclude callers locking that
 * same queue.
 */
using System.Collections.Generic;

namespace Ixrodor
{
	public static class QueueExtensions
	{
		public static int GetCountLocked<T>(this Queue<T> self)
		{
			lock (self) return self.Count;
		}

		public static void ClearLocked<T>(this Queue<T> self)
		{
			lock (self)
			{
				self.Clear();
			}
		}

		public static int EnqueueLocked<T>(this Queue<T> self, T item)
		{
			lock (self)
			{
				self.Enqueue(item);
				return self.Count;
			}
		}

		public static T DequeueLocked<T>(this Queue<T> self)
		{
			lock (self)
			{
				if (self.Count == 0)
				{
					// An empty queue returns default(T) instead of throwing.
					return default(T);
				}
				else
				{
					return self.Dequeue();
				}
			}
		}
	}
}
