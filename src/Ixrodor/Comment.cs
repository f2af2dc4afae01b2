/*
 * Holds one comment: its number, UTC time, body lines, extra data lines and type flags.
 */
using System;

namespace Ixrodor
{
	public sealed class Comment
	{
		public readonly int Number;
		public readonly DateTime Time;
		public readonly string[] Body;
		public readonly string[] Data;
		public readonly CommentType Type;

		public Comment(int number, DateTime time, string[] body, string[] data, CommentType type)
		{
			// The number may not be negative, the body may not be null, and the time must be UTC;
			// the data array may be null.
			if (number < 0) throw new ArgumentOutOfRangeException("number");
			if (body == null) throw new ArgumentNullException("body");
			if (time.Kind != DateTimeKind.Utc) throw new ArgumentException("Kind of time is not UTC", "time");
			this.Number = number;
			this.Time = time;
			this.Body = body;
			this.Data = data;
			this.Type = type;
		}
		public override bool Equals(object obj)
		{
			// Equals always throws; use == to compare comments.
			throw new NotSupportedException("Comment.Equals");
		}
		public override int GetHashCode ()
		{
			return this.Number;
		}
		public static bool operator ==(Comment obj1, Comment obj2)
		{
			if (object.ReferenceEquals(obj1, null) && object.ReferenceEquals(obj2, null)) return true;
			if (object.ReferenceEquals(obj1, null) || object.ReferenceEquals(obj2, null)) return false;
			// Two comments match when number, the type bits in ESSENTIAL_MASK, body and data
			// agree; Time and the remaining type bits are ignored.
			return obj1.Number == obj2.Number && (obj1.Type & CommentType.ESSENTIAL_MASK) == (obj2.Type & CommentType.ESSENTIAL_MASK) && Utility.AreEqual(obj1.Body, obj2.Body) && Utility.AreEqual(obj1.Data, obj2.Data);
		}
		public static bool operator !=(Comment obj1, Comment obj2)
		{
			return !(obj1 == obj2);
		}
	}
}
