/*
 * Identifies a board by a permanent URL without a trailing slash; the board name is the path of
 * that URL.
 */
using System;

namespace Ixrodor
{
	public struct BoardKey
	{
		public readonly Uri PermanentUrl;

		public static BoardKey Parse(string url)
		{
			return new BoardKey(new Uri(url.TrimEnd('/')));
		}

		private BoardKey(Uri permanentUrl)
		{
			this.PermanentUrl = permanentUrl;
		}
		[Obsolete] public BoardKey(string domain, string name)
		{
			this.PermanentUrl = new Uri(string.Format("http://{0}/{1}", domain, name));
		}
		public BoardKey(Service service, string name)
		{
			this.PermanentUrl = new Uri(string.Format("http://{0}/{1}", service.Domain, name));
		}
		public string Name { get { return this.PermanentUrl.AbsolutePath.Trim('/'); } }
		public static bool operator ==(BoardKey a, BoardKey b)
		{
			// Uri's == compares the addresses by value, not by reference.
			return a.PermanentUrl == b.PermanentUrl;
		}
		public static bool operator !=(BoardKey a, BoardKey b)
		{
			return a.PermanentUrl != b.PermanentUrl;
		}
		public override bool Equals(object obj)
		{
			if (!(obj is BoardKey))
				return false;
			var other = (BoardKey)obj;
			return this.PermanentUrl == other.PermanentUrl;
		}
		public override int GetHashCode()
		{
			return this.PermanentUrl.GetHashCode();
		}
		public override string ToString()
		{
			return PermanentUrl.ToString();
		}
	}
}
