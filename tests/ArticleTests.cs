/*
 * Exercises the article model against an in-memory service. Each test gets a fresh board and
 * article from the constructor, feeds in comments either through the service and a reader or
 * directly through RegisterComment, and then asserts the events, flags and lookups that follow.
 * Later tests cover the ranking of article lists, key parsing and equality, desc and info objects,
 * comment equality and the CommentType flag readers. The helpers Make, Infos and Names keep that
 * input short, so a ranking is written and read back as a string of one-letter titles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xunit;

namespace Ixrodor.Tests
{
	public class ArticleTests
	{
		readonly MemoryService svc = new MemoryService();
		readonly Board board;
		readonly Article article;

		/// <summary>
		/// xUnit creates a new instance for every test, so every test starts from board "b" holding
		/// the single article "1" and no comments.
		/// </summary>
		public ArticleTests()
		{
			board = svc.AddBoard("b");
			article = svc.AddArticle(board, "1", "t").GetArticle();
		}

		/// <summary>
		/// Builds a comment with one body line and one data line, timed now. Callers vary only the
		/// number, body, type and data.
		/// </summary>
		static Comment Make(int number, string body, CommentType type = CommentType.Written, string data = "d")
		{
			return new Comment(number, DateTime.UtcNow, new[] { body }, new[] { data }, type);
		}

		/// <summary>
		/// Turns each character of names into one ArticleInfo whose key name and title are that
		/// character, all with the same comment count and a null service. For example, Infos(0,
		/// "ab") yields articles "a" and "b" on board b.
		/// </summary>
		static ArticleInfo[] Infos(int count, string names)
		{
			return names.Select(n => new ArticleInfo(null, MemoryService.DescOf(ArticleKey.Parse("http://bbs.test/b/" + n)), "" + n, count, null)).ToArray();
		}

		/// <summary>
		/// Joins the titles in list order, so a ranking group reads back as a string such as
		/// "bace".
		/// </summary>
		static string Names(ArticleInfo[] list)
		{
			return string.Concat(list.Select(i => i.Title));
		}

		[Fact]
		public void ReaderRegistersTheServicesComments()
		{
			// Comments added to the service reach the article only through a reader. After
			// GetNewComments returns both, they are registered in number order.
			svc.AddComment(article.Key, "one");
			svc.AddComment(article.Key, "two");
			var reader = article.CreateReader();
			Assert.Equal(2, reader.GetNewComments().Count);
			Assert.Equal(new[] { 1, 2 }, article.GetComments().Select(c => c.Number));
			Assert.Equal("two", article.FindComment(2).Body[0]);
			Assert.Null(article.FindComment(3));
		}

		[Fact]
		public void RegisterTellsNewDifferentAndLastNumber()
		{
			var seen = new List<string>();
			article.OnNewCommentArrived += (a, c) => seen.Add("new" + c.Number);
			article.OnDifferentCommentArrived += (a, c) => seen.Add("diff" + c.Number);
			article.OnUpdatedLastCommentNumber += a => seen.Add("last" + a.LastCommentNumber);
			// Comment 5 is new and higher than the last number, so it raises both events. Comment
			// 3 arrives afterwards and is new but lower, so it raises no last-number update.
			Assert.True(article.RegisterComment(Make(5, "x")));
			Assert.True(article.RegisterComment(Make(3, "y")));
			// An identical comment for a known number returns false and raises nothing. A
			// differing one (body z) returns true and raises OnDifferentCommentArrived, yet
			// FindComment still returns the first body x.
			Assert.False(article.RegisterComment(Make(5, "x")));
			Assert.True(article.RegisterComment(Make(5, "z")));
			Assert.Equal(new[] { "new5", "last5", "new3", "diff5" }, seen);
			Assert.Equal("x", article.FindComment(5).Body[0]);
		}

		[Fact]
		public void EndOfArticleOverflowsAndTerminatesOnce()
		{
			var seen = new List<string>();
			article.OnOverflowed += a => seen.Add("overflow");
			article.OnTerminated += a => seen.Add("end");
			article.OnDropped += a => seen.Add("drop");
			var reader = article.CreateReader();
			svc.AddComment(article.Key, "a");
			reader.GetNewComments();
			Assert.False(article.IsTerminated);
			// The test expects the END comment to set both overflow and terminated. Resetting the
			// reader and reading again must not raise either event a second time.
			svc.AddComment(article.Key, "END");
			reader.GetNewComments();
			reader.Reset();
			reader.GetNewComments();
			Assert.True(article.IsOverflow && article.IsTerminated && !article.IsDropped);
			// Dropped is expected only after a snapshot taken before the removal and another taken
			// after the board's menu no longer lists the article.
			board.CreateSnapshot();
			svc.RemoveArticle(board, article.Key);
			svc.AddArticle(board, "2", "u");
			board.CreateSnapshot();
			Assert.Equal(new[] { "overflow", "end", "drop" }, seen);
		}

		[Fact]
		public void KeepsTheSmallestServerToClientOffset()
		{
			var updates = 0;
			article.OnUpdatedTimeIntervalFromServerToClient += a => updates++;
			var reader = article.CreateReader();
			// With no read yet, conversion returns t unchanged. A server 1 h behind gives a +1 h
			// offset (one update). A server 2 h behind gives +2 h, which is larger and ignored. A
			// server on time gives 0, which is smaller, so it is kept and conversion is back to
			// identity.
			var t = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			Assert.Equal(t, article.ConvertTimeFromServerToClient(t));
			svc.ServerClockOffset = TimeSpan.FromHours(-1);
			reader.GetNewComments();
			svc.ServerClockOffset = TimeSpan.FromHours(-2);
			reader.GetNewComments();
			Assert.Equal(1, updates);
			Assert.InRange((article.ConvertTimeFromServerToClient(t) - t).TotalMinutes, 59.9, 60.1);
			svc.ServerClockOffset = TimeSpan.Zero;
			reader.GetNewComments();
			Assert.Equal(2, updates);
			Assert.InRange((article.ConvertTimeFromServerToClient(t) - t).TotalSeconds, -1, 1);
		}

		[Fact]
		public void TimedOutReadBecomesTimeoutException()
		{
			var reader = article.CreateReader();
			// A Timeout-status WebException is wrapped in TimeoutException with the original as
			// InnerException. Any other status, here ConnectFailure, propagates as the same
			// object.
			var timeout = new WebException("slow", WebExceptionStatus.Timeout);
			svc.ReadError = timeout;
			Assert.Same(timeout, Assert.Throws<TimeoutException>(() => reader.GetNewComments()).InnerException);
			svc.ReadError = new WebException("refused", WebExceptionStatus.ConnectFailure);
			Assert.Same(svc.ReadError, Assert.Throws<WebException>(() => reader.GetNewComments()));
		}

		[Fact]
		public void FirstUpdateBringsEveryArticle()
		{
			var ranking = new ArticleRanking();
			// On a first update every article counts as coming, so Update returns 2. The indexer
			// reads by position, so [1] is "b".
			Assert.Equal(2, ranking.Update(Infos(0, "ab")));
			Assert.Equal("ab", Names(ranking.ComingArticles));
			Assert.Equal("b", ranking[1].Title);
		}

		[Fact]
		public void UpdateSortsKnownArticlesByTheirMove()
		{
			var ranking = new ArticleRanking();
			ranking.Update(Infos(0, "abcd"));
			// From abcd to bace, b moves 1→0 (rising), a moves 0→1 (descent), c keeps place 2
			// (stable), d is gone (dropped) and e is new (coming). Update returns 4, counting
			// every group except stable.
			Assert.Equal(4, ranking.Update(Infos(0, "bace")));
			Assert.Equal(new[] { "b", "a", "c", "d", "e" }, new[] { ranking.RisingArticles, ranking.DescentArticles,
				ranking.StableArticles, ranking.DroppedArticles, ranking.ComingArticles }.Select(Names));
			// The same order with a different comment count leaves all four stable and returns 0.
			Assert.Equal(0, ranking.Update(Infos(7, "bace")));
			Assert.Equal("bace", Names(ranking.StableArticles));
			Assert.Empty(ranking.RisingArticles.Concat(ranking.DroppedArticles).Concat(ranking.ComingArticles));
		}

		[Fact]
		public void KeysFromUrlsAndPartsAreEqualInvalidIsNone()
		{
			// URL forms and part forms must agree. The trailing slash is optional, a ".dat" suffix
			// on the article name is dropped, and equal keys share a hash code.
			var b = BoardKey.Parse("http://bbs.test/b/");
			Assert.True(b == new BoardKey(svc, "b") && b.Equals(board.Key) && b.Name == "b");
			var k = ArticleKey.Parse("http://bbs.test/b/123/");
			Assert.True(k == new ArticleKey(b, "123") && k.Equals(new ArticleKey(svc, "b", "123.dat")) && k.Name == "123");
			Assert.Equal(k.GetHashCode(), new ArticleKey(b, "123").GetHashCode());
			Assert.True(k != ArticleKey.Parse("http://bbs.test/b/124") && b != BoardKey.Parse("http://bbs.test/c"));
			Assert.False(k.Equals(b) || b.Equals(k));
			// Invalid is the default value, hashes to 0 and prints as the invalid.example URL. A
			// null URL throws instead of giving Invalid.
			var invalid = ArticleKey.Invalid;
			Assert.True(invalid.IsInvaild && invalid == default(ArticleKey) && !k.IsInvaild && invalid.GetHashCode() == 0);
			Assert.Equal("http://invalid.example/", invalid.ToString());
			Assert.Throws<ArgumentNullException>(() => ArticleKey.Parse(null));
		}

		[Fact]
		public void DescsAndInfos()
		{
			// Both desc parsers add a missing trailing slash.
			Assert.Equal("http://h/x/", ArticleDesc.ParseWebEntityUrl("http://h/x").ToString());
			Assert.Equal("http://h/x/", BoardDesc.ParseWebEntityUrl("http://h/x/").ToString());
			// ArticleInfo equality compares the comment count but not the title. GetArticle
			// returns the service's existing article and gives it the info's title.
			var info = new ArticleInfo(svc, article.Desc, "renamed", 5, null);
			Assert.Equal(info, new ArticleInfo(svc, article.Desc, "other", 5, null));
			Assert.NotEqual(info, new ArticleInfo(svc, article.Desc, "renamed", 6, null));
			Assert.False(info.Equals(null) || info.Equals(article.Key));
			Assert.Same(article, info.GetArticle());
			Assert.Equal("renamed", article.Title);
			// BoardInfo equality ignores the title and the last argument. GetBoard returns the
			// existing board, renamed to the info's title.
			var binfo = new BoardInfo(svc, board.Desc, "Board", "g");
			Assert.True(binfo == new BoardInfo(svc, board.Desc, "Other", null) && binfo.Name == "b");
			Assert.Same(board, binfo.GetBoard());
			Assert.Equal("Board", board.Title);
		}

		[Fact]
		public void CommentsAndContentsEquality()
		{
			var w = CommentType.Written;
			// == ignores the WebServer/PeerNetwork source flags but compares number, Deleted type,
			// body and data. Equals(object) throws, so comparisons must use the operators.
			var c = Make(1, "x", w | CommentType.WebServer);
			Assert.True(c == Make(1, "x", w | CommentType.PeerNetwork));
			Assert.True(c != Make(2, "x") && c != Make(1, "x", CommentType.Deleted) && c != Make(1, "y") && c != Make(1, "x", w, "e"));
			Assert.True((Comment)null == null && c != null && null != c);
			Assert.Throws<NotSupportedException>(() => c.Equals(c));
			// A different author alone keeps contents equal, and so does a comment differing only
			// in source flags. The two together make them unequal.
			Func<Comment, string, CommentContents> contents = (s, author) => new CommentContents(s, author, "trip", "m", "h", "be", c.Time, "title");
			var cc = contents(c, "n");
			Assert.True(cc.Equals(contents(c, "other")) && cc.Equals(contents(Make(1, "x"), "n")));
			Assert.False(cc.Equals(contents(Make(1, "x"), "other")) || cc.Equals(null));
		}

		[Fact]
		public void RangeIsInclusiveAndTypeFlagsAreRead()
		{
			// Both ends are included: 2 and 4 are inside, 1 and 5 are not.
			var range = new CommentRange { StartNumber = 2, LastNumber = 4 };
			Assert.Equal(new[] { false, true, true, false }, new[] { 1, 2, 4, 5 }.Select(range.Contains));
			// One digit per flag reader in this order: invalid, written, deleted, generated, end,
			// web server, peer network, local stream, first retrieve.
			Func<CommentType, string> bits = t => string.Concat(new[] { t.IsInvalid(), t.IsWritten(), t.IsDeleted(), t.IsGenerated(),
				t.IsEndOfArticle(), t.FromWebServer(), t.FromPeerNetwork(), t.FromLocalStream(), t.IsFirstRetrieve() }.Select(f => f ? 1 : 0));
			Assert.Equal("100000000", bits(CommentType.Invalid));
			Assert.Equal("010010101", bits(CommentType.Written | CommentType.EndOfArticle | CommentType.PeerNetwork | CommentType.FirstRetrieve));
			Assert.Equal("001101010", bits(CommentType.Deleted | CommentType.Generated | CommentType.WebServer | CommentType.LocalStream));
		}
	}
}
