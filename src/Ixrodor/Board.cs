/*
 * BoardDesc pairs a board key with its web URL. Board collects snapshots of the article listing
 * through its SnapshotContainer base and uses them to estimate comments per minute for each
 * article. ProcessMenu compares each new listing with the articles it last saw, raises events for
 * articles that appeared or disappeared, and marks disappeared articles that the service still
 * holds as dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrodor;

namespace Ixrodor {
	public delegate void ArticleInfoEventHandler(ArticleInfo[] ainfoList);

	public struct BoardDesc {

		public readonly BoardKey Key;
		public readonly Uri WebEntityUrl;

		public static Uri ParseWebEntityUrl(string url) {
			if (url.EndsWith("/")) {
				return new Uri(url);
			} else {
				return new Uri(url + "/");
			}
		}

		/// <summary>
		/// Unlike ParseWebEntityUrl, this adds no trailing slash.
		/// </summary>
		public BoardDesc Parse(BoardKey key, string value) {
			return new BoardDesc(key, new Uri(value));
		}

		private BoardDesc(BoardKey key, Uri webEntityUrl) {
			this.Key = key;
			this.WebEntityUrl = webEntityUrl;
		}

		public BoardDesc(BoardKey key, string host, string name) {
			this.Key = key;
			this.WebEntityUrl = new Uri(string.Format("http://{0}/{1}", host, name));
		}

		public string Name {
			get { return Key.Name; }
		}

		public static implicit operator BoardKey(BoardDesc self) {
			return self.Key;
		}

		public override string ToString() {
			return this.WebEntityUrl.ToString();
		}

		public override int GetHashCode() {
			return this.Key.GetHashCode();
		}

	}

	public class Board : SnapshotContainer<BoardSnapshot> {

		private readonly Service service;
		private readonly BoardDesc desc;
		private string title;

		public event ArticleInfoEventHandler OnNewArticlesAppeared;
		public event ArticleInfoEventHandler OnArticlesDisappeared;

		private readonly Dictionary<ArticleKey, ArticleInfo> livelist = new Dictionary<ArticleKey, ArticleInfo>();

		public Board(Service service, BoardDesc desc) {
			this.service = service;
			this.desc = desc;
		}

		public Service Service {
			get { return service; }
		}
		public BoardKey Key {
			get { return desc.Key; }
		}
		public BoardDesc Desc {
			get { return desc; }
		}
		public string Name {
			get { return desc.Name; }
		}
		public Uri WebEntityUrl {
			get { return desc.WebEntityUrl; }
		}
		public string Title {
			get { return title; }
			// The title is interned, so boards with the same title share one string instance.
			set { title = string.Intern(value); }
		}
		public int CommentCountLimit {
			get { return service.CommentCountLimit; }
		}

		/// <summary>
		/// When the menu is null, the handler gets a null snapshot together with the error.
		/// </summary>
		protected override void CreateSnapshotImpl(SnapshotHandler<BoardSnapshot> handler) {
			service.CreateArticleMenu(desc, (result, error) => {
				if (result != null) {
					handler(new BoardSnapshot(result), error);
				} else {
					handler(null, error);
				}
			});
		}

		protected override BoardSnapshot CreateSnapshotImpl() {
			return new BoardSnapshot(service.CreateArticleMenu(desc));
		}

		/// <returns>{ ArticleInfo => コメント/分 }</returns>
		public Dictionary<ArticleInfo, double?> GetCpmForEachArticles() {

			// Returns null before any snapshot exists. Only articles in snapshots[0] that are at
			// or below the comment limit are rated.
			if (!this.HasSnapshot) {
				return null;
			}

			var ret = new Dictionary<ArticleInfo, double?>();
			var snapshots = this.snapshots.GetSnapshots();

			foreach (var ainfo in snapshots[0].ArticleCollection) {
				if (ainfo.CommentCount <= this.CommentCountLimit) {
					var lists = snapshots.ToDictionary(
						ss => ss,
						ss => ss.ArticleCollection.Select(a => a.Key).ToList());
					// Finds the article in every snapshot, groups the sightings by comment count,
					// keeps the earliest sighting for each count, and takes the first two groups.
					// totalTime is positive only if the snapshots are listed newest first.
					var items = (
						from item in (
							from ss in snapshots
							let index = lists[ss].IndexOf(ainfo.Key)
							where index >= 0
							select new { snapshot = ss, info = ss.ArticleCollection[index] })
						select new { time = item.snapshot.Timestamp, count = item.info.CommentCount }
						into item
						group item by item.count into grp
						select grp.OrderBy(item => item.time).First()
					).Take(2).ToArray();
					// Since at most two items remain, weight is 1 and the loop runs once, so the
					// rate is the count difference divided by the minutes between the items. For
					// example, 100 comments first seen at minute 0 and 120 first seen at minute 5
					// give 20 / 5 = 4 per minute.
					if (items.Length > 1) {
						var totalTime = items[0].time - items[items.Length - 1].time;
						var weight = items.Length - 1;
						var weighted = 0.0D;
						for (int i = 0; i < items.Length - 1; i++) {
							var begin = items[i];
							var end = items[i + 1];
							var dtime = begin.time - end.time;
							var dcount = begin.count - end.count;
							weighted += dcount * dtime.TotalSeconds / totalTime.TotalSeconds * (weight - i);
						}
						ret[ainfo] = weighted / (weight * (weight + 1) / 2) / totalTime.TotalMinutes;
					}
				}
			}

			// This fallback runs only when no article got a rate above. It divides the comment
			// count by the minutes since creation, with a floor of one minute: 30 comments after
			// 10 minutes gives 3, and a 20-second-old article is divided by 1.
			if (ret.Count == 0) {
				foreach (var ainfo in snapshots[0].ArticleCollection) {
					if (ainfo.CommentCount <= this.CommentCountLimit) {
						if (ainfo.CreationDate != null) {
							var time = snapshots[0].Timestamp - ainfo.CreationDate.Value;
							ret[ainfo] = ainfo.CommentCount / Math.Max(1, time.TotalMinutes);
						}
					}
				}
			}

			return ret;
		}

		// 一覧を処理し、OnNewArticlesAppeared, OnArticlesDisappearedを発生させる
		internal void ProcessMenu(ArticleInfo[] menu) {

			// A null or empty listing is ignored, so it never marks every article as disappeared.
			if (menu == null) return;
			if (menu.Length == 0) return;

			// ToDictionary throws if the listing holds the same key twice.
			var orglist = menu.ToDictionary(value => value.Key);

			List<ArticleInfo> disappearedList = null;
			List<ArticleInfo> appearedList = null;
			lock (this.livelist) {
				// Iterates over a copy, so entries can be removed from livelist during the loop.
				foreach (var pair in this.livelist.ToArray()) {
					if (!orglist.ContainsKey(pair.Key)) {
						Utility.Add(ref disappearedList, pair.Value);
						this.livelist.Remove(pair.Key);
					}
				}
				// An existing entry is left untouched, so livelist keeps each article's
				// ArticleInfo from its first appearance.
				for (int i = 0; i < menu.Length; i++) {
					if (!this.livelist.ContainsKey(menu[i].Key)) {
						this.livelist[menu[i].Key] = menu[i];
						Utility.Add(ref appearedList, menu[i]);
					}
				}
			}
			// Events are raised outside the lock, in this order: the disappeared list, then
			// SetDropped for each of those articles the service still holds, then the appeared
			// list.
			if (disappearedList != null) {
				if (OnArticlesDisappeared != null) OnArticlesDisappeared(disappearedList.ToArray());
				foreach (var ainfo in disappearedList) {
					var article = service.FindArticle(ainfo.Key);
					if (article != null) article.SetDropped();
				}
			}
			if (appearedList != null) {
				if (OnNewArticlesAppeared != null) OnNewArticlesAppeared(appearedList.ToArray());
			}
		}

	}

}
