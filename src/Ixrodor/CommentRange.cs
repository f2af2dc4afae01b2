/*
 * An inclusive range of comment numbers; Contains checks both ends.
 */
namespace Ixrodor
{
	public struct CommentRange
	{
		public int StartNumber, LastNumber;
		public bool Contains(int p)
		{
			return this.StartNumber <= p && p <= this.LastNumber;
		}
	}
}
