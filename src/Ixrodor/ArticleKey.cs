/*
 * Identifies an article by its permanent URL. Equality, hashing and the string form all derive
 * from that URL, and Invalid holds a null URL.
 */
using System;

namespace Ixrodor {
	public struct ArticleKey {

		public static readonly ArticleKey Invalid = new ArticleKey((Uri)null);

		public readonly Uri PermanentUrl;

		public static ArticleKey Parse(string url) {
			if (url == null) {
				throw new ArgumentNullException();
			}
			return new ArticleKey(new Uri(url.TrimEnd('/')));
		}

		private ArticleKey(Uri permanentUrl) {
			this.PermanentUrl = permanentUrl;
		}

		public ArticleKey(BoardKey boardKey, string articleName) {
			this.PermanentUrl = new Uri(boardKey.PermanentUrl + "/" + articleName);
		}

		public ArticleKey(Service service, string boardName, string articleName) {
			if (service == null) {
				throw new ArgumentNullException("service");
			}
			if (boardName == null) {
				throw new ArgumentNullException("boardName");
			}
			if (articleName == null) {
				throw new ArgumentNullException("articleName");
			}
			// The extension is dropped from the article name, so "123.dat" becomes the path
			// segment "123".
			this.PermanentUrl = new Uri(string.Format(
					"http://{0}/{1}/{2}", service.Domain, boardName,
					System.IO.Path.GetFileNameWithoutExtension(articleName)));
		}

		[Obsolete]
		public ArticleKey(string domain, string boardName, string articleName) {
			if (domain == null) {
				throw new ArgumentNullException("domain");
			}
			if (boardName == null) {
				throw new ArgumentNullException("boardName");
			}
			if (articleName == null) {
				throw new ArgumentNullException("articleName");
			}
			this.PermanentUrl = new Uri(string.Format(
					"http://{0}/{1}/{2}", domain, boardName,
					System.IO.Path.GetFileNameWithoutExtension(articleName)));
		}

		public bool IsInvaild {
			get { return this.PermanentUrl == null; }
		}

		public string Name {
			get {
				var path = this.PermanentUrl.AbsolutePath;
				var i = path.LastIndexOf('/');
				return path.Substring(i + 1);
			}
		}

		/// <summary>
		/// Compares with Uri's own equality; two Invalid keys compare equal.
		/// </summary>
		public static bool operator ==(ArticleKey a, ArticleKey b) {
			return a.PermanentUrl == b.PermanentUrl;
		}

		public static bool operator !=(ArticleKey a, ArticleKey b) {
			return a.PermanentUrl != b.PermanentUrl;
		}

		public override bool Equals(object obj) {
			if (!(obj is ArticleKey)) {
				return false;
			}
			var value = (ArticleKey)obj;
			return this.PermanentUrl == value.PermanentUrl;
		}

		public override int GetHashCode() {
			if (this.PermanentUrl == null) {
				return 0;
			}
			return this.PermanentUrl.GetHashCode();
		}

		public override string ToString() {
			if (this.IsInvaild) {
				// Invalid keys print a placeholder URL instead of throwing.
				return "http://invalid.example/";
			}
			return this.PermanentUrl.ToString();
		}

	}

}
