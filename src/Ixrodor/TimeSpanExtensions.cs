using System;

namespace Ixrodor
{
	public static class TimeSpanExtensions
	{
		/// <summary>
		/// 乗算
		/// </summary>
		/// <param name="time"></param>
		/// <param name="scale"></param>
		/// <returns></returns>
		public static TimeSpan Multiply(this TimeSpan time, double scale)
		{
			// The math goes through seconds as a double, e.g. 10 s × 1.5 = 15 s.
			return TimeSpan.FromSeconds(time.TotalSeconds * scale);
		}

		/// <summary>
		/// 商算
		/// </summary>
		/// <param name="time"></param>
		/// <param name="scale"></param>
		/// <returns></returns>
		public static TimeSpan Divide(this TimeSpan time, double scale)
		{
			// A scale of 0 gives an infinite or NaN second count, which FromSeconds rejects with
			// an exception.
			return TimeSpan.FromSeconds(time.TotalSeconds / scale);
		}

		/// <summary>
		/// 絶対値
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public static TimeSpan Abs(this TimeSpan time)
		{
			// Duration() gives the absolute value, and throws OverflowException for
			// TimeSpan.MinValue.
			return time.Duration();
		}
	}
}
