/*
 * Decodes base32hex text to bytes. Trailing '=' padding is trimmed, each character gives a 5-bit
 * code, and the codes are packed in order, filling each byte from its low bits upward.
 */
using System;

namespace Ixrodor
{
	public sealed class Base32
	{
		public static byte[] FromBase32HexString(string str)
		{
			// skip the padding chars
			int e;
			for (e = str.Length-1; e >= 0 && str[e] == '='; e--)
				;
			e++;

			// convert char array
			var bytes = new byte[e * 5 / 8];
			for (int i = 0; i < e; i++)
			{
				var code = FromBase32HexChar(str[i]);
				// For i=1 the bits start at byte 0, bit 5, so the top two bits spill into byte 1.
				int byteOffset = i * 5 / 8;
				int bitOffset = i * 5 % 8;
				bytes[byteOffset] |= (byte) (code << bitOffset);
				if (byteOffset + 1 < bytes.Length)
				{
					bytes[byteOffset + 1] |= (byte) (code >> (8 - bitOffset));
				}
			}
			return bytes;
		}

		private static int FromBase32HexChar(char ch)
		{
			if ('0' <= ch && ch <= '9')
				return ch - '0';
			else if ('A' <= ch && ch <= 'V')
				return (ch - 'A') + 10;
			else if ('a' <= ch && ch <= 'v')
				return (ch - 'a') + 10;
			throw new FormatException();
		}
	}
}
