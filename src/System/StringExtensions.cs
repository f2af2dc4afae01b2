namespace System
{
	public static class StringExtensions
	{
		/// <summary>
		/// 空白かどうかをチェック
		/// </summary>
		/// <param name="self"></param>
		/// <returns></returns>
		public static bool IsBlank(this string self)
		{
			// Only space, ideographic space, tab, LF and CR count as blank. An empty string is
			// blank. Null throws here and in IsNotBlank, so use IsNullOrBlank.
			for (int i = 0; i < self.Length; i++)
			{
				switch(self[i])
				{
					case '\u0020':
					case '\u3000':
					case '\u0009':
					case '\u000a':
					case '\u000d':
						break;
					default:
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// 空白でないかをチェック
		/// </summary>
		/// <param name="self"></param>
		/// <returns></returns>
		public static bool IsNotBlank(this string self)
		{
			return !IsBlank(self);
		}

		/// <summary>
		/// nullもしくは空白かをチェック
		/// </summary>
		/// <param name="self"></param>
		/// <returns></returns>
		public static bool IsNullOrBlank(this string self)
		{
			if (null == self)
				return true;

			return IsBlank(self);
		}
	}
}
