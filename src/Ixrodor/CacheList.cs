/*
 * Caches values with timestamps in a linked list kept newest first, plus a dictionary from each
 * value to its node for direct lookup. A background cleaner evicts from the oldest end: entries
 * older than the duration, or any entry while the count exceeds maxsize, but never below minsize.
 * Add wakes the cleaner through a shared auto-reset event. Add, Search, Remove and the cleaner
 * change the list and dictionary only under a lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ixrodor
{
	/// <summary>
	/// キャッシュ付きリスト
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class CacheList<T> : DisposableImpl
	{
		/// <summary>
		/// 掃除スレッド
		/// </summary>
		private readonly Thread cleaner;

		/// <summary>
		/// 最少要素数
		/// </summary>
		private readonly int minsize;

		/// <summary>
		/// シグナル
		/// </summary>
		private readonly EventWaitHandle signal = Chronos.CreateAutoResetEvent(false);

		/// <summary>
		/// 最大数
		/// </summary>
		private readonly int maxsize = Int32.MaxValue;

		/// <summary>
		/// 期間
		/// </summary>
		private readonly TimeSpan duration = TimeSpan.FromDays(365); // about 1 year

		/// <summary>
		/// アイテム構図体
		/// </summary>
		private struct CacheEntry
		{
			public T Value;
			public DateTime Time;

			public CacheEntry(T value, DateTime time)
			{
				Value = value;
				Time = time;
			}
		}

		/// <summary>
		/// リンクリスト
		/// </summary>
		private readonly LinkedList<CacheEntry> list = new LinkedList<CacheEntry>();

		/// <summary>
		/// ディクショナリ
		/// </summary>
		private readonly Dictionary<T, LinkedListNode<CacheEntry>> dict = new Dictionary<T, LinkedListNode<CacheEntry>>();

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="title">スレッド名</param>
		private CacheList(string title)
		{
			// The thread is created here but not started; the public constructors start it after
			// setting their limits.
			cleaner = Chronos.CreateThread(DoClean);
			cleaner.Name = "CACHE/" + GetHashCode().ToString("X8") + ":" + title;
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="maxsize">最大要素数</param>
		public CacheList(int maxsize, string title) : this(title)
		{
			this.maxsize = maxsize;
			cleaner.Start();
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="duration">期間</param>
		public CacheList(TimeSpan duration, string title) : this(title)
		{
			this.duration = duration;
			cleaner.Start();
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="duration"></param>
		/// <param name="minSize">最小要素数</param>
		public CacheList(TimeSpan duration, int minSize, string title) : this(title)
		{
			this.duration = duration;
			this.minsize = minSize;
			cleaner.Start();
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="duration"></param>
		public CacheList(TimeSpan duration, string title, IEqualityComparer<T> comparer):this(duration, title)
		{
			// Values now match by the given comparer; the chained constructor has already started
			// the cleaner.
			this.dict = new Dictionary<T, LinkedListNode<CacheEntry>>(comparer);
		}

		/// <summary>
		/// 廃棄処理（Boehm　GCのため、スレッドの動作を確保する。
		/// </summary>
		protected override void DisposeImpl()
		{
			// JoinSafely sets the signal so a sleeping cleaner wakes, sees Disposed and exits. It
			// waits up to 15 seconds before the entries are cleared and disposed.
			cleaner.JoinSafely(signal, this);
			ClearWithoutLock();
		}

		/// <summary>
		/// リスト・ディクショナリの要素を淡々と削除する
		/// </summary>
		private void ClearWithoutLock()
		{
			foreach (var item in list)
			{
				if(item.Value is IDisposable)
				{
					((IDisposable)item.Value).Dispose();
				}
			}
			list.Clear();
			dict.Clear();
		}

		/// <summary>
		/// 掃除
		/// </summary>
		private void DoClean()
		{
			Thread.CurrentThread.IsBackground = true;

			while (!Disposed)
			{
				// This is the sleep used when the inner loop ends because the count is at or below
				// minsize.
				TimeSpan wait = TimeSpan.FromMinutes(5);
				while (list.Count > minsize)
				{
					IDisposable disp;
					lock (this)
					{
						// The count is rechecked under the lock, since other calls may have shrunk
						// the list after the unlocked check.
						if (list.Count <= minsize)
							break;
						var now = Chronos.UtcNow;
						var node = list.Last; // 最後部
						// The tail is the oldest entry. If it is unexpired and the list isn't over
						// maxsize, the cleaner sleeps until it expires: a 30-minute duration and a
						// 20-minute-old entry give a 10-minute wait. Otherwise the entry is
						// evicted.
						if (node.Value.Time + duration > now)
						{
							// 期限内
							if (list.Count <= maxsize)
							{
								wait = (node.Value.Time + duration) - now;
								break; // 寝る
							}
						}
						// The entry is removed from both structures together, so every dictionary
						// node stays in the list.
						dict.Remove(node.Value.Value);
						list.RemoveLast();
						if (node.Value.Value is IDisposable)
						{
							disp = node.Value.Value as IDisposable;
						}
						else
						{
							disp = null;
						}
					}
					// The value is disposed outside the lock so other callers aren't held up by
					// it.
					if (disp != null)
					{
						disp.Dispose();
					}
				}
				if (wait > TimeSpan.Zero)
				{
					// The sleep is capped at 10 minutes, and Add can wake the thread sooner.
					if (wait > TimeSpan.FromMinutes(10))
					{
						wait = TimeSpan.FromMinutes(10);
					}
					signal.WaitOne(wait);
				}
			}
		}

		/// <summary>
		/// デーモンスレッドとして実行するかどうか
		/// </summary>
		public bool IsBackground
		{
			get { return cleaner.IsBackground; }
			set { cleaner.IsBackground = value; }
		}

		public int Count
		{
			get { return list.Count; }
		}

		/// <summary>
		/// クリア
		/// </summary>
		public void Clear()
		{
			lock (this)
			{
				ClearWithoutLock();
			}
		}

		/// <summary>
		/// 値を探し、キャッシュを最近使った判定にする
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public bool Search(T value)
		{
			LinkedListNode<CacheEntry> node;
			lock (this)
			{
				// A hit re-adds the value at the head with the current time, which keeps
				// newest-first order unless stored times lie in the future.
				if (!dict.TryGetValue(value, out node))
				{
					return false;
				}
				dict[value] = list.AddFirst(new CacheEntry(value, Chronos.UtcNow));
				list.Remove(node);
				return true;
			}
		}

		/// <summary>
		/// 値を設定する
		/// </summary>
		/// <param name="value">値（objectではない）</param>
		/// <param name="time">時刻</param>
		/// <returns></returns>
		public bool Add(T value, DateTime time, bool refresh)
		{
			lock (this)
			{
				if (Disposed)
				{
					return false;
				}
				LinkedListNode<CacheEntry> node;
				bool fFind;
				if (fFind = dict.TryGetValue(value, out node))
				{
					// An existing value changes only when refresh is set and the new time is
					// later; otherwise false is returned with no change.
					if ((!refresh) || node.Value.Time >= time) // refresh フラグが立っているときのみ、時刻を更新する
					{
						return false;
					}
					else
					{
						list.Remove(node);
					}
				}
				CacheEntry entry = new CacheEntry(value, time);
				if (list.Count == 0)
				{
					node = list.AddFirst(entry);
				}
				else
				{
					// 挿入対象を探す
					node = list.First;
					// The entry is inserted before the first entry not newer than time: times 10,
					// 8, 5 plus 7 give 10, 8, 7, 5. Ties go in front, and if no entry qualifies,
					// the new one goes last.
					do
					{
						if (node.Value.Time <= time)
						{
							break;
						}
						node = node.Next;
					} while (node != null);

					if (node != null) // 置き換え
					{
						node = list.AddBefore(node, entry);
					}
					else // 末尾
					{
						node = list.AddLast(entry);
					}
				}
				dict[value] = node;
				// The cleaner is woken for a new value or an over-full list. The method returns
				// true only for a value not already present.
				if (!fFind || list.Count > maxsize)
				{
					signal.Set();
				}
				return !fFind;
			}
		}

		public bool Add(T value, DateTime time)
		{
			return Add(value, time, true);
		}

		/// <summary>
		/// 値を設定する
		/// </summary>
		/// <param name="value">値（objectではない）</param>
		/// <returns></returns>
		public bool Add(T value, bool refresh)
		{
			return Add(value, Chronos.UtcNow, refresh);
		}

		/// <summary>
		/// 値を設定する
		/// </summary>
		/// <param name="value">値（objectではない）</param>
		/// <returns></returns>
		public bool Add(T value)
		{
			return Add(value, true);
		}

		/// <summary>
		/// 値を削除する
		/// </summary>
		/// <param name="value"></param>
		public void Remove(T value)
		{
			LinkedListNode<CacheEntry> node;
			lock (this)
			{
				// Unlike eviction and Clear, this doesn't dispose the value.
				if (dict.TryGetValue(value, out node))
				{
					dict.Remove(value);
					list.Remove(node);
					return;
				}
			}
		}

		/// <summary>
		/// 最新の項目を取り出す
		/// </summary>
		/// <param name="pred"></param>
		/// <param name="hit"></param>
		/// <returns></returns>
		public bool PopLatest(Predicate<T> pred, out T hit)
		{
			lock (this)
			{
				for (var node = list.First; node != null; node = node.Next)
				{
					// The scan runs newest first, so the most recent match is removed, left
					// undisposed, and returned. pred runs under the lock.
					if (pred(node.Value.Value))
					{
						list.Remove(node);
						dict.Remove(node.Value.Value);
						hit = node.Value.Value;
						return true;
					}
				}
			}
			hit = default(T);
			return false;
		}

		/// <summary>
		/// 最終更新時刻を返す
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public DateTime GetLastUpdatedTime(T value)
		{
			lock (this)
			{
				// The indexer throws KeyNotFoundException for an absent value.
				return dict[value].Value.Time;
			}
		}

		/// <summary>
		/// 配列に変更する
		/// </summary>
		/// <param name="limit">最大配列長</param>
		/// <returns></returns>
		public T[] ToArray(int limit)
		{
			T[] array;
			lock (this)
			{
				// The length is clamped to 0..Count, so a negative limit yields an empty array.
				array = new T[Math.Max(0, Math.Min(limit, list.Count))];
				int index = 0;
				var node = list.First;
				while (node != null && index < array.Length && limit-- > 0)
				{
					array[index++] = node.Value.Value;
					node = node.Next;
				}
			}
			return array;
		}

		/// <summary>
		/// 配列に変更する
		/// </summary>
		/// <returns></returns>
		public T[] ToArray()
		{
			lock (this)
			{
				var array = new T[list.Count];
				int index = 0;
				var node = list.First;
				while (node != null)
				{
					array[index++] = node.Value.Value;
					node = node.Next;
				}
				return array;
			}
		}
	}
}
