/*
 * Exercises an in-memory service, its boards and a provider through their public calls. It covers
 * static lookup after the factories load, article menus and board snapshots in blocking and
 * callback forms, and change events between snapshots. It also covers the ten-snapshot history,
 * counts-per-minute rates and posting. Every test starts from the service and board the
 * constructor sets up, and Wait turns the callback forms into a blocking result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
	public class ServiceTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own service holding a
		/// single board named b.
		/// </summary>
		readonly MemoryService svc = new MemoryService();
		readonly Board board;

		public ServiceTests() { board = svc.AddBoard("b"); }

		/// <summary>
		/// start receives a handler that stores the answer and signals the event, and the test
		/// fails if no answer comes within five seconds. A handler that runs synchronously inside
		/// start has already set the event, so WaitOne returns at once.
		/// </summary>
		static T Wait<T>(Action<Action<T>> start)
		{
			var result = default(T);
			using (var done = new ManualResetEvent(false))
			{
				start(x => { result = x; done.Set(); });
				Assert.True(done.WaitOne(5000));
			}
			return result;
		}

		[Fact]
		public void LoadFactoriesFeedsTheStaticLookups()
		{
			Service.LoadFactories();
			Assert.Contains(Provider.Providers, p => p is MemoryProvider);
			// LoadFactories registers a MemoryService among the static services. Giving it a
			// domain lets ParseUrl match the host below, whose path names board b and article 7.
			var found = (MemoryService)Service.Services.First(s => s.GetType() == typeof(MemoryService));
			found.DomainName = "factories.test";
			BoardDesc? bd;
			ArticleDesc? ad;
			Assert.Same(found, Service.ParseUrl("http://factories.test/b/7", out bd, out ad));
			Assert.Equal("7", ad.Value.Key.Name);
			// Arguments run left to right, so the board is added before SearchBoard looks it up by
			// the parsed key.
			Assert.Same(found.AddBoard("b"), Service.SearchBoard(bd.Value.Key));
			Assert.Same(found.GetArticle(ad.Value), Service.SearchArticle(ad.Value.Key));
		}

		[Fact]
		public void UnknownOrMalformedUrlsAndKeysFindNothing()
		{
			Service.LoadFactories();
			BoardDesc? bd;
			ArticleDesc? ad;
			// An unknown host and a string that is no URL must both give no service and leave both
			// out values null.
			foreach (var url in new[] { "http://nobody.test/b/1", "not a url" })
			{
				Assert.Null(Service.ParseUrl(url, out bd, out ad));
				Assert.True(bd == null && ad == null);
			}
			Assert.Null(Service.SearchBoard(BoardKey.Parse("http://nobody.test/b")));
			Assert.Null(Service.SearchArticle(ArticleKey.Parse("http://nobody.test/b/1")));
		}

		[Fact]
		public void MenuAndSnapshotListTheBoardsArticles()
		{
			var a = svc.AddArticle(board, "1", "t");
			Assert.Equal(new[] { a }, svc.CreateArticleMenu(board.Desc));
			Assert.Equal(new[] { a }, board.CreateSnapshot().ArticleCollection);
		}

		[Fact]
		public void BothFormsWaitForAnAnswerFromAnotherThread()
		{
			// The blocking form must still wait for an answer made on another thread. The one-hour
			// offset shows as about sixty minutes between server and local response times, and the
			// 59 to 61 range allows for timing.
			svc.AnswerOnThread = true;
			svc.ServerClockOffset = TimeSpan.FromHours(1);
			svc.AddArticle(board, "1", "t");
			var menu = svc.CreateArticleMenu(board.Desc);
			Assert.Single(menu);
			Assert.InRange((menu.RespondServerTime.Value - menu.RespondLocalTime).TotalMinutes, 59, 61);
			Assert.Single(Wait<ArticleMenu>(h => svc.CreateArticleMenu(board.Desc, (m, e) => h(m))));
			var snapshot = Wait<BoardSnapshot>(h => board.CreateSnapshot((s, e) => h(s)));
			Assert.Same(board.LatestSnapshot, snapshot);
		}

		[Fact]
		public void EventsFollowArticlesThatComeAndGo()
		{
			var seen = new List<string>();
			Func<ArticleInfo[], string> names = l => string.Join(",", l.Select(i => i.Key.Name));
			board.OnNewArticlesAppeared += l => seen.Add("+" + names(l));
			board.OnArticlesDisappeared += l => seen.Add("-" + names(l));
			// Expected trace: the first snapshot reports 1 and 2 as new, and the second sees no
			// change. The third sees 1 gone, with the board event before the article's OnDropped,
			// and 3 new. The snapshot of the emptied menu raises nothing.
			var article = svc.AddArticle(board, "1", "a").GetArticle();
			article.OnDropped += x => seen.Add("dropped");
			svc.AddArticle(board, "2", "b");
			board.CreateSnapshot();
			board.CreateSnapshot();
			svc.RemoveArticle(board, article.Key);
			svc.AddArticle(board, "3", "c");
			board.CreateSnapshot();
			svc.Menus[board.Key].Clear();
			board.CreateSnapshot();
			Assert.Equal(new[] { "+1,2", "-1", "dropped", "+3" }, seen);
			Assert.True(article.IsDropped && article.IsTerminated);
		}

		[Fact]
		public void TenNewestSnapshotsKeptQueryReusesLatest()
		{
			var made = new List<BoardSnapshot>();
			var updates = 0;
			board.OnUpdated += (c, s) => { Assert.Same(board, c); updates++; };
			// With no snapshot yet, the callback query creates one, and the later queries hand
			// back that same one.
			board.QueryLatestSnapshot((s, e) => made.Add(s));
			Assert.Same(made[0], board.QueryLatestSnapshot());
			board.QueryLatestSnapshot((s, e) => Assert.Same(made[0], s));
			// Twelve snapshots exist after this loop, and only the ten newest are kept, newest
			// first, so index 9 is made[2]. OnUpdated fired once per created snapshot: 1 + 11 =
			// 12.
			for (int i = 0; i < 11; i++) board.CreateSnapshot((s, e) => made.Add(s));
			Assert.Equal(made.Skip(2).Reverse(), board.GetSnapshots());
			Assert.Same(made[11], board.LatestSnapshot);
			Assert.Same(made[2], board.GetSnapshot(9));
			Assert.Equal(12, updates);
		}

		[Fact]
		public void ServiceErrorReachesTheHandler()
		{
			// The same exception instance reaches the callback with a null menu and is thrown by
			// the blocking form. A failed snapshot is not stored, so the count stays 0 and the
			// query finds nothing.
			svc.MenuError = new WebException("down");
			ArticleMenu menu = null;
			BoardSnapshot snapshot = null;
			Exception error = null;
			svc.CreateArticleMenu(board.Desc, (m, e) => { menu = m; error = e; });
			Assert.True(menu == null && error == svc.MenuError);
			Assert.Same(svc.MenuError, Assert.Throws<WebException>(() => svc.CreateArticleMenu(board.Desc)));
			board.CreateSnapshot((s, e) => { snapshot = s; error = e; });
			Assert.True(snapshot == null && error == svc.MenuError && board.SnapshotCount == 0);
			Assert.Null(board.QueryLatestSnapshot());
			svc.AnswerOnThread = true;
			Assert.Same(svc.MenuError, Assert.Throws<WebException>(() => svc.CreateArticleMenu(board.Desc)));
		}

		[Fact]
		public void OneSnapshotRatesFromTheCreationDate()
		{
			Assert.Null(board.GetCpmForEachArticles());
			var created = DateTime.UtcNow.AddMinutes(-10);
			// A single snapshot rates each article by count over minutes since creation, so 30
			// over about 10 minutes is about 3. The ten-second-old article expects its raw count,
			// 5, not 5 over a sixth of a minute. The undated one gets no entry, hence two entries.
			svc.AddArticle(board, "1", "old", 30, created);
			svc.AddArticle(board, "2", "new", 5, DateTime.UtcNow.AddSeconds(-10));
			svc.AddArticle(board, "3", "undated", 5);
			var snap = board.CreateSnapshot();
			var cpm = board.GetCpmForEachArticles();
			Assert.Equal(2, cpm.Count);
			Assert.Equal(30 / (snap.Timestamp - created).TotalMinutes, cpm[snap.ArticleCollection[0]].Value, 9);
			Assert.Equal(5.0, cpm[snap.ArticleCollection[1]]);
		}

		[Fact]
		public void SnapshotsRateFromTheFirstSightOfEachCount()
		{
			// Article 1 goes from 10 to 25, so its rate is 15 over the minutes from the first
			// snapshot, where 10 was first seen, to the last. Article 2 never changes and gets no
			// entry. The sleeps keep the timestamps apart.
			var a = svc.AddArticle(board, "1", "a", 10, DateTime.UtcNow.AddMinutes(-1));
			svc.AddArticle(board, "2", "b", 4, DateTime.UtcNow.AddMinutes(-1));
			var first = board.CreateSnapshot();
			Thread.Sleep(20);
			board.CreateSnapshot();
			Thread.Sleep(20);
			svc.Menus[board.Key][0] = new ArticleInfo(svc, a.Desc, "a", 25, a.CreationDate);
			var last = board.CreateSnapshot();
			var cpm = board.GetCpmForEachArticles();
			Assert.Equal(15 / (last.Timestamp - first.Timestamp).TotalMinutes, cpm.Single().Value.Value, 6);
		}

		[Fact]
		public void ProviderListsItsBoards()
		{
			var p = new MemoryProvider();
			var info = new BoardInfo(svc, board.Desc, "Board", "g");
			p.Boards.Add(info);
			Assert.Equal(new[] { info }, p.CreateBoardMenu());
			p.CreateBoardMenu((m, e) => Assert.Equal(new[] { info }, m));
			Assert.Equal(new[] { info }, p.CreateSnapshot().BoardCollection);
		}

		[Fact]
		public void ProviderErrorIsThrownOrHandedOn()
		{
			// The blocking forms throw. The callback form of CreateSnapshot, unlike a board's,
			// hands over an empty snapshot with the error, and still keeps no snapshot.
			var p = new MemoryProvider { MenuError = new WebException("down") };
			Assert.Same(p.MenuError, Assert.Throws<WebException>(() => p.CreateBoardMenu()));
			Assert.Throws<WebException>(() => p.CreateSnapshot());
			Assert.Null(p.QueryLatestSnapshot());
			ProviderSnapshot snapshot = null;
			Exception error = null;
			p.CreateSnapshot((s, e) => { snapshot = s; error = e; });
			Assert.Empty(snapshot.BoardCollection);
			Assert.Same(p.MenuError, error);
			Assert.False(p.HasSnapshot);
		}

		[Fact]
		public void PostMessageReachesTheService()
		{
			var a = svc.AddArticle(board, "1", "t");
			var session = svc.CreatePostingSession(a, "me", "sage", new[] { "hi" });
			Assert.Equal("posted", session.PostMessage(null, TimeSpan.FromSeconds(5), null));
			Assert.Equal("hi", svc.Posted.Single()[0]);
		}

		[Fact]
		public void OnlyTimeoutAndWebErrorsGiveNull()
		{
			// Timeouts and web errors give null, any other exception escapes, and none of the
			// attempts is recorded as posted.
			var session = svc.CreatePostingSession(svc.AddArticle(board, "1", "t"), "me", "", new[] { "hi" });
			Func<string> post = () => session.PostMessage(null, TimeSpan.FromSeconds(5), null);
			svc.PostError = new TimeoutException();
			Assert.Null(post());
			svc.PostError = new WebException("refused");
			Assert.Null(post());
			svc.PostError = new InvalidOperationException();
			Assert.Throws<InvalidOperationException>(() => post());
			Assert.Empty(svc.Posted);
		}
	}
}
