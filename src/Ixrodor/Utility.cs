using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Ixrodor
{
	/// <summary>
	/// ユトリティ系静的メソッド・拡張メソッド集クラス
	/// </summary>
	public static class Utility
	{
		/// <summary>
		/// This keeps hundredths of a second, so a round trip drops the rest: 12:00:00.1234 becomes
		/// "12:00:00.12".
		/// </summary>
		public const string DateTimeFormat = "yyyy/MM/dd HH:mm:ss.ff";

		public static readonly Version ProgramVersion;

		/// <summary>
		/// ProgramVersion stays null when ixrodor.exe is not found next to the entry assembly or in
		/// the current directory.
		/// </summary>
		static Utility()
		{
			string path;
			try
			{
				path = System.Reflection.Assembly.GetEntryAssembly().Location;
				path = Path.Combine(Path.GetDirectoryName(path), "ixrodor.exe");
			}
			catch (NullReferenceException)
			{
				// 寄生
				path = "ixrodor.exe";
			}
			if(File.Exists(path))
			{
				// null にならないようにガード
				ProgramVersion = System.Reflection.AssemblyName.GetAssemblyName(path).Version;
			}
		}

		/// <summary>
		/// 日時ストリング
		/// </summary>
		/// <param name="dt"></param>
		/// <returns></returns>
		public static DateTime GetDateTime(string dt)
		{
			// Only the exact DateTimeFormat parses. The null provider means the current culture
			// supplies the '/' and ':' separators.
			return DateTime.ParseExact(dt, DateTimeFormat, null);
		}

		/// <summary>
		/// 日時シリアライズ
		/// </summary>
		/// <param name="dt"></param>
		/// <returns></returns>
		public static string Serialize(DateTime dt)
		{
			return dt.ToString(DateTimeFormat);
		}

		/// <summary>
		/// List アイテム追加
		/// </summary>
		/// <typeparam name="TValue"></typeparam>
		/// <param name="list"></param>
		/// <param name="value"></param>
		public static void Add<TValue>(ref List<TValue> list, TValue value)
		{
			if (list == null)
			{
				// CompareExchange keeps a list another thread stored first. The Add after it takes
				// no lock.
				Interlocked.CompareExchange(ref list, new List<TValue>(), null);
			}
			list.Add(value);
		}

		/// <summary>
		/// Dictionary アイテム追加
		/// </summary>
		/// <typeparam name="TKey"></typeparam>
		/// <typeparam name="TValue"></typeparam>
		/// <param name="dict"></param>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public static void Add<TKey, TValue>(ref Dictionary<TKey, TValue> dict, TKey key, TValue value)
		{
			if (dict == null)
			{
				Interlocked.CompareExchange(ref dict, new Dictionary<TKey, TValue>(), null);
			}
			// A duplicate key throws ArgumentException.
			dict.Add(key, value);
		}

		//////////////////////////////////////////////////////////////////////////////////////
		// 配列化メソッド

		/// <summary>
		/// 配列化し、クリアする
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="list"></param>
		/// <returns></returns>
		public static T[] FlushLocked<T>(this List<T> list)
		{
			// Copy and clear happen under one lock, so nothing added by another thread holding the
			// same lock is lost.
			lock (list)
			{
				var data = list.ToArray();
				list.Clear();
				return data;
			}
		}

		public static T[] FlushLocked<T>(this Queue<T> list)
		{
			lock (list)
			{
				var data = list.ToArray();
				list.Clear();
				return data;
			}
		}

		/// <summary>
		/// 配列化
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="list"></param>
		/// <returns></returns>
		public static T[] ToArrayLocked<T>(this List<T> list)
		{
			lock (list)
			{
				return list.ToArray();
			}
		}

		/// <summary>
		/// List 配列化
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="list"></param>
		/// <returns></returns>
		public static T[] ToArrayLocked<T>(this IEnumerable<T> list)
		{
			// This locks the enumerable object itself. It only helps if writers lock that same
			// object.
			lock (list)
			{
				return list.ToArray();
			}
		}

		/// <summary>
		/// 配列化
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="list"></param>
		/// <returns></returns>
		public static T[] ToArrayLockedWith<T>(this List<T> list, object lockobj)
		{
			// Use this when the collection is guarded by a separate lock object.
			lock (lockobj)
			{
				return list.ToArray();
			}
		}

		/// <summary>
		/// List 配列化
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="list"></param>
		/// <returns></returns>
		public static T[] ToArrayLockedWith<T>(this IEnumerable<T> list, object lockobj)
		{
			lock (lockobj)
			{
				return list.ToArray();
			}
		}

		/// <summary>
		/// List 配列化
		/// </summary>
		/// <typeparam name="TElement"></typeparam>
		/// <typeparam name="TResult"></typeparam>
		/// <param name="list"></param>
		/// <returns></returns>
		public static TResult[] ToArrayLocked<TElement, TResult>(this IEnumerable<TElement> list,
			Func<TElement,TResult> selector)
		{
			lock (list)
			{
				return list.Select(selector).ToArray();
			}
		}

		/// <summary>
		/// List 配列化
		/// </summary>
		/// <typeparam name="TElement"></typeparam>
		/// <typeparam name="TResult"></typeparam>
		/// <param name="list"></param>
		/// <returns></returns>
		public static TResult[] ToArrayLockedWith<TElement, TResult>(this IEnumerable<TElement> list,
			Func<TElement, TResult> selector, object lockobj)
		{
			lock (lockobj)
			{
				return list.Select(selector).ToArray();
			}
		}

		public static bool RemoveLocked<T>(this IList<T> list, T item)
		{
			lock (list)
			{
				return list.Remove(item);
			}
		}

		/// <summary>
		/// 安全にスレッド待ち
		/// </summary>
		/// <param name="self"></param>
		/// <param name="handle"></param>
		/// <param name="locker"></param>
		public static void JoinSafely(this Thread self, EventWaitHandle handle, object locker)
		{
			// Set first so the thread can leave its wait before the join.
			handle.Set();
			// Skip the join for the current thread, which would wait forever, and for an unstarted
			// thread, where Join throws.
			if (self != null && self != Thread.CurrentThread && self.ThreadState != System.Threading.ThreadState.Unstarted)
			{
				// This waits 15 s. On timeout it only logs, and the handle is still closed.
				if (!self.Join(15 * 1000))
				{
					// デッドロック・・・．
					Console.WriteLine("===== JoinSafety Detected DEADLOCK: {0} =====", self.Name);
				}
			}
			if (locker != null)
			{
				// Closing under locker keeps code that uses the handle while holding locker from
				// seeing it closed midway.
				lock (locker) { handle.Close(); }
			}
			else
			{
				handle.Close();
			}
		}

		public static void WriteBytes(this Stream stream, byte[] data)
		{
			stream.Write(data, 0, data.Length);
		}

		/// <summary>
		/// byte配列の読み込みを行います
		/// </summary>
		/// <param name="stream">読み込み対象のストリーム</param>
		/// <param name="length">読み込むバイト数</param>
		/// <returns>read結果</returns>
		public static byte[] ReadBytes(this Stream stream, int length)
		{
			var buf = new byte[length];
			var offset = 0;
			while (offset < length)
			{
				// Read can return fewer bytes than asked, so keep reading until length bytes or
				// end of stream.
				var readLength = stream.Read(buf, offset, length - offset);
				if (readLength == 0)
				{
					// can not read
					break;
				}
				offset += readLength;
			}
			// On early end of stream the array still has the full length. Asking for 8 with 5 left
			// gives 5 data bytes and 3 zeros.
			return buf;
		}

		/// <summary>
		/// 廃棄
		/// </summary>
		/// <param name="obj"></param>
		public static void DisposeIfNotNull(this IDisposable obj)
		{
			if (obj != null)
			{
				obj.Dispose();
			}
		}

		/// <summary>
		/// 廃棄
		/// </summary>
		/// <param name="obj"></param>
		public static void Dispose(ref IDisposable obj)
		{
			if (obj != null)
			{
				obj.Dispose();
				// Clearing the caller's variable makes a second call do nothing.
				obj = null;
			}
		}

		/// <summary>
		/// 文字列配列が等しいか
		/// </summary>
		/// <param name="arr1"></param>
		/// <param name="arr2"></param>
		/// <returns></returns>
		public static bool AreEqual(string[] arr1, string[] arr2)
		{
			// Two nulls are equal, one null is not. Strings compare by value.
			if (arr1 == null && arr2 == null)
				return true;
			if (arr1 == null || arr2 == null)
				return false;
			if (arr1.Length != arr2.Length)
				return false;
			for (int i = 0; i < arr1.Length; i++)
			{
				if (arr1[i] != arr2[i])
					return false;
			}
			return true;
		}

		/// <summary>
		/// バイト配列が等しいか
		/// </summary>
		/// <param name="arr1"></param>
		/// <param name="arr2"></param>
		/// <returns></returns>
		public static bool AreEqual(byte[] arr1, byte[] arr2)
		{
			if (arr1 == null && arr2 == null)
				return true;
			if (arr1 == null || arr2 == null)
				return false;
			if (arr1.Length != arr2.Length)
				return false;
			for (int i = 0; i < arr1.Length; i++)
			{
				if (arr1[i] != arr2[i])
					return false;
			}
			return true;
		}
	}
}
