/*
 * Identifies an article by its key and a web address whose path always ends with a slash; equality
 * hashing follows the key alone.
 */
using System;

namespace Ixrodor
{
	public struct ArticleDesc
	{
		public readonly ArticleKey Key;
		public readonly Uri WebEntityUrl;

		public static Uri ParseWebEntityUrl(string url)
		{
			if (url.EndsWith("/")) return new Uri(url);
			return new Uri(url + "/");
		}
		private ArticleDesc(ArticleKey key, Uri webEntityUrl)
		{
			this.Key = key;
			this.WebEntityUrl = webEntityUrl;
		}
		[Obsolete]
		public ArticleDesc(ArticleKey key, string host, string boardName, string articleName)
		{
			this.Key = key;
			// Unlike ParseWebEntityUrl, this builds the address without a trailing slash.
			this.WebEntityUrl = new Uri(string.Format("http://{0}/{1}/{2}", host, boardName, articleName));
		}
		public static implicit operator ArticleKey (ArticleDesc self)
		{
			return self.Key;
		}
		public override string ToString()
		{
			return WebEntityUrl.ToString();
		}
		public override int GetHashCode()
		{
			return this.Key.GetHashCode();
		}
	}
}
