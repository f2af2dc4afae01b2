/*
 * Runs DataManager end to end against MemoryService with a 150 ms read interval. Fetch wires
 * logging handlers, lets each test choose a fetch mode and then starts fetching, and tests block
 * on the shared log until the expected entries appear. Status reads the key/value report that the
 * subsystems fill in. AfterRounds uses its round counter to wait two further rounds, after which
 * the log can be checked for entries that must never appear, not just ones that have not yet
 * arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
    // DataManager fetching through ThreadManager, from the MemoryService plug-in.
    public class DataManagerTests
    {
        readonly MemoryService svc = new MemoryService { ReadInterval = TimeSpan.FromMilliseconds(150) };
        readonly Board board;
        readonly ArticleKey A, B;
        readonly List<string> log = new List<string>(); // "R a 1": received, "H a 1": cache hit, "+a"/"-a": join/exit

        public DataManagerTests()
        {
            board = svc.AddBoard("live");
            A = svc.AddArticle(board, "a", "Live 1").Key;
            B = svc.AddArticle(board, "b", "Chat").Key;
            svc.AddComment(A, "hello");
            svc.AddComment(B, "other");
        }

        /// <summary>
        /// prepare sets the fetch mode before StartFetch begins. When start is given, its key is
        /// resolved to the service's article and passed as the starting article; otherwise null is
        /// passed.
        /// </summary>
        DataManager Fetch(Action<DataManager> prepare, ArticleKey? start = null)
        {
            var dm = new DataManager(board);
            dm.OnReceiveComment += (k, c) => Log("R " + k.Name + " " + c.Number);
            dm.OnSupressComment += (k, c) => Log("S " + k.Name + " " + c.Number);
            dm.OnHitCache += (k, c) => Log("H " + k.Name + " " + c.Number);
            prepare(dm);
            dm.ChannelManager.OnJoinArticle += a => Log("+" + a.Key.Name);
            dm.ChannelManager.OnExitArticle += a => Log("-" + a.Key.Name);
            dm.StartFetch(start == null ? null : svc.GetArticle(MemoryService.DescOf(start.Value)));
            return dm;
        }

        /// <summary>
        /// Handlers fire on fetch threads while the test thread reads, so both sides lock the list,
        /// and Logged returns a copy.
        /// </summary>
        void Log(string entry) { lock (log) log.Add(entry); }
        string[] Logged() { lock (log) return log.ToArray(); }

        static void Until(Func<bool> done)
        {
            Assert.True(UtilityTests.Until(done));
        }

        /// <summary>
        /// Waits until every given entry is logged, in any order and among any others.
        /// </summary>
        void Until(params string[] entries) { Until(() => entries.All(Logged().Contains)); }

        internal static Dictionary<string, string> Status(DataManager dm, SubsystemType type)
        {
            var dict = new Dictionary<string, string>();
            dm.ReportStatus(dict, type);
            return dict;
        }

        /// <summary>
        /// Reads 2ch:rounds and waits for two more. For example, from 5 it waits until 7 is
        /// reported, so a complete round has run since the last change.
        /// </summary>
        static void AfterRounds(DataManager dm)
        {
            Func<int> rounds = () => int.Parse(Status(dm, SubsystemType.Channel2)["2ch:rounds"]);
            var end = rounds() + 2;
            Until(() => rounds() >= end);
        }

        /// <summary>
        /// Holds the lock on svc.Menus across the removal and re-adding, so code locking the same
        /// object sees the retitle as one change.
        /// </summary>
        void Retitle(ArticleKey key, string title)
        {
            lock (svc.Menus)
            {
                svc.RemoveArticle(board, key);
                svc.AddArticle(board, key.Name, title);
            }
        }

        [Fact]
        public void ForArticle_ReadsTheGivenArticleEachRound()
        {
            // With the server an hour ahead, A's corrected time is an hour earlier. B was never
            // read, so its time passes through unchanged.
            svc.ServerClockOffset = TimeSpan.FromHours(1);
            using (var dm = Fetch(m => m.PrepareFetchForArticle(A), A))
            {
                Until("+a", "R a 1");
                svc.AddComment(A, "again");
                Until("R a 2");
                AfterRounds(dm);
                Assert.Equal(new[] { "+a", "R a 1", "R a 2" }, Logged());
                var t = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                Assert.InRange((t - dm.GetCorrectedTime(A, t)).TotalMinutes, 59.9, 60.1);
                Assert.Equal(t, dm.GetCorrectedTime(B, t));
                var status = Status(dm, SubsystemType.Channel2);
                Assert.Equal("1", status["2ch:monitoring"]);
                // The interval is reported in seconds: 150 ms shows as "0.15".
                Assert.Equal("0.15", status["2ch:interval"]);
                Assert.Equal("2", Status(dm, SubsystemType.DataManager)["mgr:received(2ch)"]);
            }
        }

        [Fact]
        public void ForBoard_FollowsTheMenu()
        {
            var appeared = new List<string>();
            // The board reports each article once when it first appears in the menu: a and b at
            // start, c later.
            board.OnNewArticlesAppeared += list => appeared.AddRange(list.Select(i => i.Key.Name));
            using (var dm = Fetch(m => m.PrepareFetchForBoard()))
            {
                Until("+a", "+b", "R a 1", "R b 1");
                var c = svc.AddArticle(board, "c", "New").Key;
                svc.AddComment(c, "first");
                Until("+c", "R c 1");
                // Removing B from the menu exits it. Its later comment is never read, the article
                // ends up dropped, and only a and c stay monitored.
                svc.RemoveArticle(board, B);
                Until("-b");
                svc.AddComment(B, "late");
                AfterRounds(dm);
                Assert.True(svc.FindArticle(B).IsDropped);
                Assert.DoesNotContain("R b 2", Logged());
                Assert.Equal(new[] { "a", "b", "c" }, appeared);
                Assert.Equal(new[] { "a", "c" }, dm.ChannelManager.GetMonitoringArticles().Select(a => a.Key.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void ForArticleSeries_ReadsMatchingTitles_RepeatsHitTheCache()
        {
            using (var dm = Fetch(m => m.PrepareFetchForArticleSeries("Live")))
            {
                Until("+a", "R a 1");
                // A title no longer matching the "Live" series makes the article exit. Matching
                // again makes it join again with a new reader.
                Retitle(A, "Chat 2");
                Until("-a");
                Retitle(A, "Live 2");
                Until("H a 1"); // joined again: its new reader reads comment 1 again
                Assert.Equal(new[] { "+a", "R a 1", "-a", "+a", "H a 1" }, Logged());
            }
        }

        [Fact]
        public void ForFilteredArticles_ReadsMatchingTitlesAndTheGivenArticle()
        {
            // "Live x" fails ^Live \d+$ and is never joined. B is fetched because it is the given
            // start article, even though its title does not match.
            var c = svc.AddArticle(board, "c", "Live x").Key;
            svc.AddComment(c, "no match");
            using (var dm = Fetch(m => m.PrepareFetchForFilteredArticles(@"^Live \d+$"), B))
            {
                Until("+a", "R a 1", "+b", "R b 1");
                AfterRounds(dm);
                // Exactly the four awaited entries after two extra rounds, so c never appeared.
                Assert.Equal(4, Logged().Length);
            }
            // A malformed pattern such as "(" is rejected when the mode is prepared.
            Assert.Throws<ArgumentException>(() => new DataManager(board).PrepareFetchForFilteredArticles("("));
        }

        [Fact]
        public void TerminatedArticle_IsExitedAfterItsLastComments()
        {
            using (var dm = Fetch(m => m.PrepareFetchForArticle(A), A))
            {
                Until("R a 1");
                // The END comment is read, then the terminated article is exited. The Reads
                // counter staying still across two rounds shows it is no longer fetched.
                svc.AddComment(A, "END");
                Until("R a 2", "-a");
                Assert.False(dm.ChannelManager.IsMonitoring(A));
                var reads = svc.Reads;
                AfterRounds(dm);
                Assert.Equal(reads, svc.Reads);
            }
        }

        [Fact]
        public void DroppedArticle_IsReadOnceMoreBeforeItIsExited()
        {
            // A 30 s interval keeps rounds from running during the test, so only the explicit
            // Retrieve reads.
            svc.ReadInterval = TimeSpan.FromSeconds(30);
            using (var dm = Fetch(m => m.PrepareFetchForArticle(A), A))
            {
                Until("R a 1");
                // Snapshots before and after removal mark A dropped. Retrieve must still read its
                // last comment (R a 2) before exiting it.
                board.CreateSnapshot();
                svc.AddComment(A, "last");
                svc.RemoveArticle(board, A);
                board.CreateSnapshot();
                Assert.True(dm.ChannelManager.Retrieve(new[] { A }));
                Assert.Equal(new[] { "+a", "R a 1", "R a 2", "-a" }, Logged());
            }
        }

        [Fact]
        public void Retrieve_ReadsAtOnce_FalseWhenNotMonitored()
        {
            svc.ReadInterval = TimeSpan.FromSeconds(30);
            using (var dm = Fetch(m => m.PrepareFetchForArticle(A), A))
            {
                Until("R a 1");
                svc.AddComment(A, "now");
                // Retrieve reads synchronously, so "R a 2" is logged once it returns. It returns
                // false when any key, here B, is not monitored.
                Assert.True(dm.ChannelManager.Retrieve(new[] { A }));
                Assert.Contains("R a 2", Logged());
                Assert.False(dm.ChannelManager.Retrieve(new[] { A, B }));
            }
        }
    }
}
