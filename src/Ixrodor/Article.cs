/*
 * Tracks the live state of one article: its title, its comments keyed by number, the highest
 * comment number, two end flags and an estimated server-to-client clock offset. A reader from
 * CreateReader wraps the service's reader, so each fetched archive first updates the clock offset
 * and registers every comment before the caller's handler runs. RegisterComment sorts incoming
 * comments into new, differing or repeated ones and marks the article overflowed when an
 * end-of-article comment arrives. Comments are guarded by lock(comments), while the flags and the
 * offset are guarded by lock(this).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrodor {
	public delegate void ArticleEventHandler(Article article);

	public class Article {

		private readonly Service service;
		private readonly ArticleDesc desc;

		private string title;
		private bool dropped;
		private bool overflow;
		private int lastCommentNum;
		private TimeSpan? dtFromServerToLocal;

		public event ArticleEventHandler OnUpdatedTitle;
		public event ArticleEventHandler OnDropped;
		public event ArticleEventHandler OnOverflowed;
		public event ArticleEventHandler OnTerminated;
		public event ArticleEventHandler OnUpdatedTimeIntervalFromServerToClient;
		public event CommentHandler<Article> OnNewCommentArrived;
		public event CommentHandler<Article> OnDifferentCommentArrived;
		public event ArticleEventHandler OnUpdatedLastCommentNumber;

		/// <summary>
		/// SortedList keeps comments ordered by number, so GetComments returns them in ascending
		/// order.
		/// </summary>
		private readonly SortedList<int, Comment> comments = new SortedList<int, Comment>();

		public Article(Service service, ArticleDesc desc) {
			this.service = service;
			this.desc = desc;
		}

		public Service Service {
			get { return service; }
		}
		public ArticleDesc Desc {
			get { return desc; }
		}
		public ArticleKey Key {
			get { return desc.Key; }
		}
		public Uri WebEntityUrl {
			get { return desc.WebEntityUrl; }
		}
		public string Title {
			get { return title; }
			set {
				title = value;
				if (OnUpdatedTitle != null) { OnUpdatedTitle(this); }
			}
		}
		public bool IsDropped {
			get { return dropped; }
		}
		public bool IsOverflow {
			get { return overflow; }
		}
		public bool IsTerminated {
			get { return dropped || overflow; }
		}
		public int LastCommentNumber {
			get { return lastCommentNum;}
		}

		/// <summary>
		/// Falls back to the title if reading the key throws.
		/// </summary>
		public override string ToString() {
			string s;
			try {
				s = Key.ToString();
			} catch {
				s = this.Title;
			}
			return s;
		}

		/// <summary>
		/// The old flags are read under the lock and the events are raised after it is released. A
		/// second call raises nothing, and OnTerminated is skipped when overflow was already set,
		/// because SetOverflowed raised it then.
		/// </summary>
		internal void SetDropped() {
			bool ov_dropped, ov_overflow;
			lock (this) {
				ov_dropped = dropped;
				ov_overflow = overflow;
				dropped = true;
			}
			if (!ov_dropped) {
				if (OnDropped != null) { OnDropped(this); }
				if (!ov_overflow && OnTerminated != null) { OnTerminated(this); }
			}
		}

		/// <summary>
		/// Mirrors SetDropped: OnOverflowed fires only on the first call, and OnTerminated fires
		/// only if the article was not already dropped.
		/// </summary>
		private void SetOverflowed() {
			bool ov_dropped, ov_overflow;
			lock (this) {
				ov_dropped = dropped;
				ov_overflow = overflow;
				overflow = true;
			}
			if (!ov_overflow) {
				if (OnOverflowed != null) { OnOverflowed(this); }
				if (!ov_dropped && OnTerminated != null) { OnTerminated(this); }
			}
		}

		public Comment[] GetComments() {
			Comment[] ret;
			lock (comments) {
				ret = comments.Values.ToArray();
			}
			return ret;
		}

		public Comment FindComment(int number) {
			Comment ret;
			lock (comments) {
				if (comments.TryGetValue(number, out ret)) {
					return ret;
				} else {
					return null;
				}
			}
		}

		/// <summary>
		/// Keeps the smallest client-minus-server difference seen so far unless the server reports
		/// that its clock changed. For example, offsets of 3 s and then 5 s keep 3 s, and a later 2
		/// s replaces it. The caller must supply UTC times, and unlike the other events, this one
		/// is raised inside lock(this).
		/// </summary>
		internal void SetTimeIntervalFromServerToClient(CommentArchive response) {
			DateTime serverTime = response.ServerTime.Value;
			DateTime clientTime = response.ResponseTime.Value;

			if (serverTime.Kind != DateTimeKind.Utc) throw new ArgumentException("server");
			if (clientTime.Kind != DateTimeKind.Utc) throw new ArgumentException("client");

			TimeSpan newDtFromServerToClient = clientTime - serverTime;

			lock (this) {
				if (!response.ServerClockChanged
						&& dtFromServerToLocal != null
						&& newDtFromServerToClient >= dtFromServerToLocal)
					return;

				dtFromServerToLocal = newDtFromServerToClient;
				if (OnUpdatedTimeIntervalFromServerToClient != null)
					OnUpdatedTimeIntervalFromServerToClient(this);
			}
		}

		/// <summary>
		/// Reads the offset without locking and returns the time unchanged until an offset has been
		/// recorded.
		/// </summary>
		public DateTime ConvertTimeFromServerToClient(DateTime serverTime) {
			if (dtFromServerToLocal != null) {
				return serverTime + dtFromServerToLocal.Value;
			} else {
				return serverTime;
			}
		}

		/// <returns>同一のコメントがすでに登録されていた場合 false</returns>
		public bool RegisterComment(Comment comment) {
			bool first, diff, updateLastNumber;
			int num;

			// A number seen before never replaces the stored comment; it is only compared with the
			// stored one using !=. lastCommentNum only increases, and only when a new number
			// arrives.
			lock (comments) {
				num = comment.Number;

				Comment com;
				if (comments.TryGetValue(num, out com)) {
					first = false;
					diff = (comment != com);
					updateLastNumber = false;
				} else {
					comments[num] = comment;
					first = true;
					diff = false;
					updateLastNumber = (num > lastCommentNum);
					if (updateLastNumber) lastCommentNum = num;
				}
			}

			if (first) {
				if (OnNewCommentArrived != null) OnNewCommentArrived(this, comment);
				if (updateLastNumber && OnUpdatedLastCommentNumber != null) OnUpdatedLastCommentNumber(this);
			} else {
				if (diff && OnDifferentCommentArrived != null) OnDifferentCommentArrived(this, comment);
			}
			// This check also runs for repeated comments, but SetOverflowed raises its events only
			// once.
			if (comment.Type.IsEndOfArticle()) {
				this.SetOverflowed();
			}
			return first || diff;
		}

		/// <summary>
		/// Wraps the service's reader so that fetched comments feed this article.
		/// </summary>
		public ArticleReader CreateReader(bool realtime) {
			ArticleReader reader = service.CreateArticleReader(desc, realtime);
			return new AssociatedArticleReader(this, reader);
		}

		public ArticleReader CreateReader() {
			return CreateReader(true);
		}

		private sealed class AssociatedArticleReader : ArticleReader {
			private readonly Article article;
			private readonly ArticleReader reader;

			public AssociatedArticleReader(Article article, ArticleReader reader) {
				this.article = article;
				this.reader = reader;
			}

			protected override void DisposeImpl() {
				reader.Dispose();
			}

			public override void Reset() {
				reader.Reset();
			}

			/// <summary>
			/// A null archive is passed straight to the handler with its error, leaving the article
			/// untouched.
			/// </summary>
			public override void GetNewComments<T>(CommentArchiveHandler<T> handler, T state) {
				reader.GetNewComments<T>((comments, error, _state) => {
					if (comments == null) {
						handler(null, error, _state);
						return;
					}
					if (comments.ServerTime.HasValue && comments.ResponseTime.HasValue) {
						article.SetTimeIntervalFromServerToClient(comments);
					}
					foreach (var comment in comments) {
						article.RegisterComment(comment);
					}
					handler(comments, error, _state);
				}, state);
			}
		}

	}

}
