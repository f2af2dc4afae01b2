/*
 * Gives flag tests for CommentType, and a board description that pairs a board with its service,
 * title and group.
 */
namespace Ixrodor
{
	public static class CommentTypeExtentions
	{
		/// <summary>
		/// A plain equality test: Invalid is one value, while the other tests check single bits
		/// that may be combined.
		/// </summary>
		public static bool IsInvalid(this CommentType self) { return self == CommentType.Invalid; }
		public static bool IsWritten(this CommentType self) { return (self & CommentType.Written) != 0; }
		public static bool IsDeleted(this CommentType self) { return (self & CommentType.Deleted) != 0; }
		public static bool IsGenerated(this CommentType self) { return (self & CommentType.Generated) != 0; }
		public static bool IsEndOfArticle(this CommentType self) { return (self & CommentType.EndOfArticle) != 0; }
		public static bool FromWebServer(this CommentType self) { return (self & CommentType.WebServer) != 0; }
		public static bool FromPeerNetwork(this CommentType self) { return (self & CommentType.PeerNetwork) != 0; }
		public static bool FromLocalStream(this CommentType self) { return (self & CommentType.LocalStream) != 0; }
		public static bool IsFirstRetrieve(this CommentType self) { return (self & CommentType.FirstRetrieve) != 0; }
	}
	/// <summary>
	/// Equality and hashing use only Desc.Key, so two values with different titles or groups
	/// compare equal when their keys match.
	/// </summary>
	public struct BoardInfo
	{
		public readonly Service Serive;
		public readonly BoardDesc Desc;
		public readonly string Title;
		public readonly string Group;

		public BoardInfo(Service service, BoardDesc desc, string title, string group)
		{
			this.Serive = service;
			this.Desc = desc;
			this.Title = title;
			this.Group = group;
		}

		public BoardKey Key { get { return Desc.Key; } }
		public string Name { get { return Desc.Name; } }

		public static implicit operator BoardDesc(BoardInfo self)
		{
			return self.Desc;
		}

		// == does not sense Title.

		public static bool operator ==(BoardInfo a, BoardInfo b) { return a.Key == b.Key; }
		public static bool operator !=(BoardInfo a, BoardInfo b) { return a.Key != b.Key; }
		public override bool Equals(object obj)
		{
			if (!(obj is BoardInfo))
				return false;
			return Key == ((BoardInfo)obj).Key;
		}
		public override int GetHashCode()
		{
			return Key.GetHashCode();
		}
		public override string ToString()
		{
			// For example, name "news" and title "News" give "[news] News".
			return string.Format("[{0}] {1}", Name, Title);
		}

		/// <summary>
		/// Gets the board that Serive caches for this key, creating it if absent, and writes this
		/// Title onto it on every call, so the last caller's title wins.
		/// </summary>
		public Board GetBoard()
		{
			var board = Serive.GetBoard(Desc);
			board.Title = Title;
			return board;
		}
	}
}
