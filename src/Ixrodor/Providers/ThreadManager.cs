/*
 * A Worker maintainer calls Round. For managers that have a match, Round refreshes the watched
 * articles from the board's snapshot, then reads each watched article and returns Duration as the
 * wait until the next round. Each Watch pairs an article with its reader. The monitored
 * dictionary's lock guards which articles are watched, and each Watch's own lock keeps reading and
 * disposing its reader apart. Articles come and go through Join and Exit, which raise
 * OnJoinArticle and OnExitArticle; the factories differ only in which menu titles they accept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Ixrodor.Providers
{
    // Reads the new comments of the monitored articles every Duration and raises OnReceiveComment for each
    public class ThreadManager : DisposableImpl
    {
        public event ArticleEventHandler OnJoinArticle;
        public event ArticleEventHandler OnExitArticle;
        public event CommentHandler<Article> OnReceiveComment;

        readonly Board board;
        readonly Func<ArticleInfo, bool> match;
        readonly Dictionary<ArticleKey, Watch> monitored = new Dictionary<ArticleKey, Watch>();
        readonly Worker worker;
        /// <summary>
        /// The article given to Start. UpdateMenu never drops it for failing to match, but it still
        /// exits once terminated. A later Start replaces it.
        /// </summary>
        Article pinned;
        bool started;
        int perf_rounds, perf_comments;

        sealed class Watch
        {
            public Article Article;
            public ArticleReader Reader;
        }

        sealed class Worker : Maintainer
        {
            public ThreadManager Owner;

            protected override TimeSpan? Maintain()
            {
                return Owner.Round();
            }
        }

        // match == null: the board's menu is not read (only the article given to Start)
        ThreadManager(Board board, Func<ArticleInfo, bool> match)
        {
            this.board = board;
            this.match = match;
            // Starts at the service's minimum read interval.
            this.Duration = board.Service.MinimumReadInterval;
            this.worker = new Worker { Owner = this };
        }

        public static ThreadManager CreateForArticle(Board board)
        {
            return new ThreadManager(board, null);
        }

        public static ThreadManager CreateForBoard(Board board)
        {
            return new ThreadManager(board, info => true);
        }

        public static ThreadManager CreateForArticleSeries(Board board, string articleTitle)
        {
            // string.Contains is an ordinal, case-sensitive substring test; articles without a
            // title never match.
            return new ThreadManager(board, info => info.Title != null && info.Title.Contains(articleTitle));
        }

        public static ThreadManager CreateForFilteredArticles(Board board, string filterExpression)
        {
            // The expression is parsed here, so an invalid one throws at creation rather than
            // during a round.
            var regex = new Regex(filterExpression);
            return new ThreadManager(board, info => info.Title != null && regex.IsMatch(info.Title));
        }

        // a new value counts from the next round
        public TimeSpan Duration { get; set; }

        public void Start(Article article)
        {
            if (article != null)
            {
                pinned = article;
                Join(article);
            }

            // started is guarded by the worker's lock, so concurrent calls start the worker once;
            // later calls only join the article and request a round now.
            lock (worker)
            {
                if (!started)
                {
                    started = true;
                    worker.Start();
                }
            }
            worker.RequestMaintaining();
        }

        TimeSpan? Round()
        {
            if (match != null)
            {
                try
                {
                    // A failed menu read is logged, and the round continues with the articles
                    // already watched.
                    UpdateMenu();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }

            foreach (var watch in GetWatches())
            {
                Read(watch);
            }
            Interlocked.Increment(ref perf_rounds);
            return Duration;
        }

        void UpdateMenu()
        {
            var snapshot = board.CreateSnapshot();
            // A missing or empty menu leaves the watches as they are rather than exiting every
            // article.
            if (snapshot.ArticleCollection == null || snapshot.ArticleCollection.Length == 0) return;

            var wanted = snapshot.ArticleCollection.Where(match).ToDictionary(info => info.Key);
            foreach (var watch in GetWatches())
            {
                // Unpinned articles no longer in the menu, or no longer matching, exit here.
                if (watch.Article != pinned && !wanted.ContainsKey(watch.Article.Key)) Exit(watch.Article);
            }
            foreach (var info in wanted.Values)
            {
                if (!IsMonitoring(info.Key)) Join(info.GetArticle());
            }
        }

        void Join(Article article)
        {
            lock (monitored)
            {
                // Terminated articles never join, and an article already watched is not joined
                // twice.
                if (article.IsTerminated || monitored.ContainsKey(article.Key)) return;
                monitored[article.Key] = new Watch { Article = article, Reader = article.CreateReader() };
            }
            if (OnJoinArticle != null) OnJoinArticle(article);
        }

        void Exit(Article article)
        {
            Watch watch;
            lock (monitored)
            {
                if (!monitored.TryGetValue(article.Key, out watch)) return;
                monitored.Remove(article.Key);
            }
            // Waits for any Read in progress on this watch, so the reader is never disposed in the
            // middle of a read.
            lock (watch)
            {
                watch.Reader.Dispose();
            }
            if (OnExitArticle != null) OnExitArticle(article);
        }

        // every comment read is raised before a terminated article is let go
        void Read(Watch watch)
        {
            lock (watch)
            {
                // Exit may have disposed the reader after this watch was taken from the snapshot.
                if (!watch.Reader.Disposed)
                {
                    try
                    {
                        foreach (var comment in watch.Reader.GetNewComments())
                        {
                            Interlocked.Increment(ref perf_comments);
                            if (OnReceiveComment != null) OnReceiveComment(watch.Article, comment);
                        }
                    }
                    catch (Exception e)
                    {
                        // A read error is logged and the article stays watched, so the next round
                        // tries again.
                        Console.WriteLine("[ThreadManager] {0}: {1}", watch.Article, e.Message);
                    }
                }
            }
            // Called after the watch lock is released, because Exit takes that lock itself; it
            // does nothing if the article has already been removed.
            if (watch.Article.IsTerminated) Exit(watch.Article);
        }

        Watch[] GetWatches()
        {
            lock (monitored)
            {
                return monitored.Values.ToArray();
            }
        }

        // reads the given articles at once, out of turn
        public bool Retrieve(ArticleKey[] keys)
        {
            Watch[] watches;
            lock (monitored)
            {
                // All or nothing: if any key is not watched, nothing is read and the result is
                // false. Reads run on the caller's thread; the watch locks keep them apart from
                // Round's reads.
                if (!keys.All(monitored.ContainsKey)) return (false);
                watches = keys.Select(key => monitored[key]).ToArray();
            }
            foreach (var watch in watches)
            {
                Read(watch);
            }
            return (true);
        }

        public bool IsMonitoring(ArticleKey key)
        {
            lock (monitored)
            {
                return monitored.ContainsKey(key);
            }
        }

        public Article[] GetMonitoringArticles()
        {
            return GetWatches().Select(watch => watch.Article).ToArray();
        }

        public void ReportStatus(Dictionary<string, string> dict)
        {
            dict["2ch:monitoring"] = GetWatches().Length.ToString();
            dict["2ch:interval"] = Duration.TotalSeconds.ToString();
            dict["2ch:rounds"] = perf_rounds.ToString();
            dict["2ch:comments"] = perf_comments.ToString();
        }

        /// <summary>
        /// Stops the worker without waiting and disposes each reader under its watch lock. The
        /// watches stay in monitored and no OnExitArticle is raised.
        /// </summary>
        protected override void DisposeImpl()
        {
            worker.ShutdownAsync();
            foreach (var watch in GetWatches())
            {
                lock (watch)
                {
                    watch.Reader.Dispose();
                }
            }
        }
    }
}
