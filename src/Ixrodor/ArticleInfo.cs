/*
 * ArticleInfo is an immutable value that describes one entry of a board listing, with its title,
 * comment count and optional creation date. BoardSnapshot copies an ArticleMenu's entries into an
 * array when the menu has a response. GetArticle turns an entry into the service's live Article
 * and gives it the listed title.
 */
using System;
using System.Linq;

namespace Ixrodor {
	public delegate void ArticleMenuHandlerRaw(ArticleInfo[] result, DateTime? serverTime, Exception error);
	public delegate void ArticleMenuHandler(ArticleMenu result, Exception error);

	public struct ArticleInfo {

		public readonly Service Service;
		public readonly ArticleDesc Desc;

		private readonly string title;
		private readonly int commentCount;
		public readonly DateTime? CreationDate;

		public ArticleInfo(Service service, ArticleDesc desc, string title, int count, DateTime? creationDate) {
			this.Service = service;
			this.Desc = desc;
			this.title = title;
			this.commentCount = count;
			this.CreationDate = creationDate;
		}

		public ArticleKey Key {
			get { return Desc.Key; }
		}
		public string Title {
			get { return title; }
		}
		public int CommentCount {
			get { return commentCount; }
		}
		/// <summary>
		/// For example, the title "abc" with 12 comments gives "abc (12)".
		/// </summary>
		public string TraditionalTitle {
			get { return title + " (" + commentCount + ")"; }
		}

		public static implicit operator ArticleDesc(ArticleInfo self) {
			return self.Desc;
		}

		public override bool Equals(object obj) {
			if (obj == null || !(obj is ArticleInfo)) return false;
			var value = (ArticleInfo)obj;
			return this == value;
		}

		public override int GetHashCode() {
			return Key.GetHashCode();
		}

		/// <summary>
		/// Two entries are equal when both the key and the comment count match, and title and date
		/// are ignored. Hashing by key alone stays consistent with this, since equal entries share
		/// a key.
		/// </summary>
		public static bool operator ==(ArticleInfo a, ArticleInfo b) {
			return a.Key == b.Key && a.commentCount == b.commentCount;
		}

		public static bool operator !=(ArticleInfo a, ArticleInfo b) {
			return !(a == b);
		}

		public override string ToString() {
			return string.Format("[{0}] {1} ({2})", this.Key, this.title, this.commentCount);
		}

		public Article GetArticle() {
			var article = this.Service.GetArticle(this.Desc);
			article.Title = this.title;
			return article;
		}

	}

	public class BoardSnapshot : Snapshot {

		public readonly ArticleMenu Menu;
		private readonly ArticleInfo[] list;

		public BoardSnapshot(ArticleMenu menu) {
			this.Menu = menu;
			// The list stays null when the menu has no response, so ArticleCollection can return
			// null.
			if (menu.HasResponse) {
				this.list = menu.ToArray();
			}
		}

		public ArticleInfo[] ArticleCollection {
			get { return this.list; }
		}

		public DateTime RequestLocalTime {
			get { return this.Menu.RequestLocalTime; }
		}

		public DateTime RespondLocalTime {
			get { return this.Menu.RespondLocalTime; }
		}

		public DateTime? RespondServerTime {
			get { return this.Menu.RespondServerTime; }
		}

	}

}
