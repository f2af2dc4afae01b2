/*
 * Returns a nullable's value or a fallback; the object overload boxes the value and allows a
 * fallback of another type.
 */
using System;

namespace System
{
	public static class NullableExtensions
	{
		public static T GetValueOr<T>(this Nullable<T> self, T alternative) where T : struct
		{
			if (self.HasValue)
			{
				return self.Value;
			}
			else
			{
				return alternative;
			}
		}

		public static object GetValueOr<T>(this Nullable<T> self, object alternative) where T : struct
		{
			if (self.HasValue)
			{
				return self.Value;
			}
			else
			{
				return alternative;
			}
		}
	}
}
