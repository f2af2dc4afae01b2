/*
 * Puts the system clock and the creation of threads and wait handles behind static members, so
 * library code asks Chronos rather than DateTime or Thread directly; each member forwards to the
 * matching framework call.
 */
using System;
using System.Threading;

namespace Ixrodor
{
	/// <summary>
	/// ライブラリの時計と、スレッド・イベントの生成
	/// </summary>
	public static class Chronos
	{
		public static DateTime UtcNow
		{
			get { return DateTime.UtcNow; }
		}

		public static DateTime Now
		{
			get { return DateTime.Now; }
		}

		public static Thread CreateThread(ThreadStart start)
		{
			return new Thread(start);
		}

		public static EventWaitHandle CreateAutoResetEvent(bool initialState)
		{
			return new AutoResetEvent(initialState);
		}

		public static EventWaitHandle CreateManualResetEvent(bool initialState)
		{
			return new ManualResetEvent(initialState);
		}
	}
}
