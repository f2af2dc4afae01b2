/*
 * Base for services that parse URLs, fetch article menus and comments, and create readers and
 * posting sessions. Each instance caches one Board per BoardKey and one Article per ArticleKey,
 * each cache under its own lock. Static helpers search every registered service in array order.
 * Public methods forward to protected Impl members that subclasses supply.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DiFramework;
using System.IO;

namespace Ixrodor
{

	[Injection]
	public abstract class Service
	{
		[Injection]
		static readonly Service[] services = new Service[0];
		public static Service[] Services { get { return services; } }

		public abstract string Domain{get;}

		/// <summary>
		/// Defaults for subclasses: no comment limit, scheduling on, two parallel reads, and a read
		/// interval between 10 and 60 seconds.
		/// </summary>
		public virtual int CommentCountLimit { get { return int.MaxValue; } }
		public virtual bool NeedScheduling { get { return true; } }
		public virtual int MaximumReadParallelism { get { return 2; } }
		public virtual TimeSpan MinimumReadInterval { get { return TimeSpan.FromSeconds(10.0); } }
		public virtual TimeSpan MaximumReadInterval { get { return TimeSpan.FromSeconds(60.0); } }

		public bool ParseUrl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc)
		{
			return this.ParseUrlImpl(location, out bdesc, out adesc);
		}
		protected abstract bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc);

		/// <summary>
		/// Loads each of three assemblies by name, ignoring FileNotFoundException when one is
		/// absent, then initializes the DiFramework container.
		/// </summary>
		public static void LoadFactories()
		{
			try {
				AppDomain.CurrentDomain.Load("libp2p");
			}
			catch (FileNotFoundException) {
			}
			try {
				AppDomain.CurrentDomain.Load("lib2ch");
			}
			catch (FileNotFoundException) {
			}
			try {
				AppDomain.CurrentDomain.Load("libtwitter");
			}
			catch (FileNotFoundException) {
			}
			DiFramework.Container.Initialize();
		}

		/// <summary>
		/// Checks only boards already cached through GetBoard, since FindBoard never creates one;
		/// the first service holding the key wins.
		/// </summary>
		public static Board SearchBoard(BoardKey boardKey)
		{
			foreach (var serv in Services)
			{
				var board = serv.FindBoard(boardKey);
				if (board != null) return board;
			}
			return null;
		}
		public static Article SearchArticle(ArticleKey articleKey)
		{
			foreach (var serv in Services)
			{
				var article = serv.FindArticle(articleKey);
				if (article != null) return article;
			}
			return null;
		}

		/// <summary>
		/// Only an absolute, well-formed URI is tried; the first service whose ParseUrl accepts it
		/// is returned. Otherwise both out values are reset to null and null is returned, even when
		/// an earlier service set them.
		/// </summary>
		public static Service ParseUrl(string location, out BoardDesc? bdesc, out ArticleDesc? adesc)
		{
			if (Uri.IsWellFormedUriString(location, UriKind.Absolute)) {
				Uri url = new Uri(location);
				foreach (var serv in services)
				{
					if (serv.ParseUrl(url, out bdesc, out adesc)) return serv;
				}
			}
			bdesc = null;
			adesc = null;
			return null;
		}

		public Uri GetWebPageUrl(BoardDesc bdesc)
		{
			return this.GetWebPageUrlImpl(bdesc);
		}
		public Uri GetWebPageUrl(ArticleDesc adesc)
		{
			return this.GetWebPageUrlImpl(adesc);
		}
		protected virtual Uri GetWebPageUrlImpl(BoardDesc bdesc)
		{
			throw new NotSupportedException();
		}
		protected virtual Uri GetWebPageUrlImpl(ArticleDesc adesc)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// t0 is taken before the request and t1 when the callback arrives. A cached board for the
		/// key is given the menu through ProcessMenu, but no board is created. A null result sends
		/// a null menu to the handler along with the error.
		/// </summary>
		public void CreateArticleMenu(BoardDesc desc, ArticleMenuHandler handler)
		{
			DateTime t0 = Chronos.UtcNow;
			this.CreateArticleMenuImpl(desc, (result, srv, error) => {
				DateTime t1 = Chronos.UtcNow;
				var board = this.FindBoard(desc.Key);
				if (board != null && result != null)
				{
					board.ProcessMenu(result);
				}
				handler.Invoke(result != null ? new ArticleMenu(t0, t1, srv, result) : null, error);
			});
		}
		/// <summary>
		/// Blocks on an event until the callback runs, then rethrows any reported error or returns
		/// the menu.
		/// </summary>
		public ArticleMenu CreateArticleMenu(BoardDesc desc)
		{
			ArticleMenu menu = null;
			Exception err = null;
			using (var signal = new ManualResetEvent(false))
			{
				this.CreateArticleMenu(desc, (result, error) => {
					menu = result;
					err = error;
					signal.Set();
				});
				signal.WaitOne();
			}
			if (err != null) {
				throw err;
			}
			return menu;
		}

		protected abstract void CreateArticleMenuImpl(BoardDesc desc, ArticleMenuHandlerRaw handler);

		/// <summary>
		/// Blocking form of the raw callback, for subclasses; it returns the article array and the
		/// server time without building an ArticleMenu or updating a board.
		/// </summary>
		protected ArticleInfo[] CreateArticleMenuImpl(BoardDesc desc, out DateTime? serverTime)
		{
			ArticleInfo[] menu = null;
			DateTime? st = null;
			Exception ex = null;
			using (var signal = new ManualResetEvent(false))
			{
				this.CreateArticleMenuImpl(desc, (result, srvtime, error) => {
					menu = result;
					st = srvtime;
					ex = error;
					signal.Set();
				});
				signal.WaitOne();
			}
			if (ex != null) {
				throw ex;
			}
			serverTime = st;
			return menu;
		}

		readonly Dictionary<ArticleKey, Article> articles = new Dictionary<ArticleKey, Article>();
		public Article FindArticle(ArticleKey key)
		{
			Article article = null;
			lock (articles) {
				if (articles.TryGetValue(key, out article)) {
					return article;
				}
				else {
					return null;
				}
			}
		}
		/// <summary>
		/// Lookup and creation happen under one lock, so concurrent callers for the same key get
		/// the same Article instance.
		/// </summary>
		public Article GetArticle(ArticleDesc desc)
		{
			Article article = null;
			lock (articles)
			{
				if (articles.TryGetValue(desc.Key, out article)) {
					return article;
				}
				else {
					return articles[desc.Key] = this.CreateArticleImpl(desc);
				}
			}
		}
		protected virtual Article CreateArticleImpl(ArticleDesc desc)
		{
			return new Article(this, desc);
		}

		readonly Dictionary<BoardKey, Board> boards = new Dictionary<BoardKey, Board>();
		public Board FindBoard(BoardKey key)
		{
			Board board = null;
			lock (boards) {
				if (boards.TryGetValue(key, out board)) {
					return board;
				}
				else {
					return null;
				}
			}
		}
		/// <summary>
		/// As with articles, the board is created once per key under the lock, through
		/// CreateBoardImpl.
		/// </summary>
		public Board GetBoard(BoardDesc desc)
		{
			Board board = null;
			lock (boards)
			{
				if (boards.TryGetValue(desc.Key, out board)) {
					return board;
				}
				else {
					return boards[desc.Key] = this.CreateBoardImpl(desc);
				}
			}
		}
		protected virtual Board CreateBoardImpl(BoardDesc desc)
		{
			return new Board(this, desc);
		}

		public virtual bool ReadComment<T>(ArticleDesc desc, int? first, int? last, CommentArchiveHandler<T> handler, T state)
		{
			return this.ReadComment(desc, first, last, null, handler, state);
		}
		public virtual bool ReadComment<T>(ArticleDesc desc, int? count, CommentArchiveHandler<T> handler, T state)
		{
			return this.ReadComment(desc, null, null, count, handler, state);
		}
		/// <summary>
		/// Both public overloads come here: one gives a number range, the other a count. The base
		/// returns false and never calls the handler.
		/// </summary>
		protected virtual bool ReadComment<T>(ArticleDesc desc, int? first, int? last, int? count, CommentArchiveHandler<T> handler, T state)
		{
			return false;
		}

		public ArticleReader CreateArticleReader(ArticleDesc desc, bool realtime)
		{
			return this.CreateArticleReaderImpl(desc, realtime);
		}

		public ArticleReader CreateArticleReader(Stream stream)
		{
			return this.CreateArticleReaderImpl(stream);
		}

		public CommentContents ExtractCommectContents(ArticleKey articleKey, Comment comment)
		{
			return this.ExtractCommectContentsImpl(articleKey, comment);
		}

		public CommentType CheckCommentType(int number, string[] body, string[] data)
		{
			return this.CheckCommentTypeImpl(number, body, data);
		}

		public string[] BuildCommentData(int number, DateTime time, string[] body, string author, string trip, string mail, string hash)
		{
			return this.BuildCommentDataImpl(number, time, body, author, trip, mail, hash);
		}

		public PostingSession CreatePostingSession(ArticleDesc desc, string author, string mailto, string[] body)
		{
			return this.CreatePostingSessionImpl(desc, author, mailto, body);
		}

		protected abstract ArticleReader CreateArticleReaderImpl(ArticleDesc desc, bool realtime);
		protected abstract ArticleReader CreateArticleReaderImpl(Stream stream);
		protected abstract CommentContents ExtractCommectContentsImpl(ArticleKey articleKey, Comment comment);
		protected abstract CommentType CheckCommentTypeImpl(int number, string[] body, string[] data);
		protected virtual string[] BuildCommentDataImpl(int number, DateTime time, string[] body, string author, string trip, string mail, string hash)
		{
			throw new NotSupportedException();
		}
		protected abstract PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body);
	}
}
