/*
 * Dictionary lookups that fall back to a given or default value instead of throwing, plus a flush
 * that snapshots and empties a dictionary under a lock on it.
 */
using System.Collections.Generic;
using System.Linq;

namespace System.Collections.Generic
{
	public static class DictionaryExtensions
	{
		public static TValue GetValueOr<TKey, TValue>(this Dictionary<TKey, TValue> self, TKey key, TValue defaultValue)
		{
			TValue value;
			if (self.TryGetValue(key, out value))
			{
				return value;
			}
			else
			{
				return defaultValue;
			}
		}

		public static TValue GetValueOr<TKey, TValue>(this Dictionary<TKey, TValue> self, TKey key)
		{
			return self.GetValueOr(key, default(TValue));
		}

		public static KeyValuePair<TKey, TValue>[] FlushLocked<TKey, TValue>(this Dictionary<TKey, TValue> self)
		{
			lock (self)
			{
				// The pairs are copied before Clear, so none are lost.
				var list = self.ToArray();
				self.Clear();
				return list;
			}
		}
	}
}
