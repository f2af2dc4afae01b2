/*
 * Tests peer-to-peer exchange between DataManagers running in one process over loopback. Each Peer
 * has its own MemoryService and board, so data reaches another peer only through the network. One
 * peer listens on a free port, and another registers that port as a node and starts collaborating.
 * The tests send RETRIEVE, BOOST and COMMENT on the sessions directly, then check events and the
 * status counters read through DataManagerTests.Status. They cover subscription and delivery, the
 * suppression and scheduling of unsubscribed comments, and refused sessions between different
 * boards or equal ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
    public class PeerTests
    {
        static int FreePort()
        {
            return LocalHttp.FreePort();
        }

        static void WaitUntil(Func<bool> condition)
        {
            // Until reports whether the condition came true in time; the assertion fails the test
            // when it did not.
            Assert.True(UtilityTests.Until(condition));
        }

        static string Status(DataManager manager, string key)
        {
            return StatusOf(manager, SubsystemType.PeerToPeerNetwork, key);
        }

        static string StatusOf(DataManager manager, SubsystemType type, string key)
        {
            // Status values come back as strings keyed by names such as "p2p:subscribed".
            return DataManagerTests.Status(manager, type)[key];
        }

        // A DataManager over its own MemoryService; it listens on port when port > 0.
        internal static DataManager Peer(string boardName, int port, Guid id)
        {
            var manager = new DataManager(new MemoryService().AddBoard(boardName));
            // PreparePeer sets the id and port before StartPeering starts it; port -1 leaves the
            // peer without a listener.
            manager.PreparePeer(id, port);
            manager.StartPeering();
            return manager;
        }

        internal static void Connect(DataManager from, int port)
        {
            // Registers the loopback endpoint as a known node, then starts collaborating so a
            // session to it is attempted.
            from.RegisterNode(new IPEndPoint(IPAddress.Loopback, port), DateTime.Now);
            from.StartToCollaborate();
        }

        [Fact]
        public void CommentsOfSubscribedArticlesReachThePeerOnceAndDirectivesAreObeyed()
        {
            var port = FreePort();
            using (var host = Peer("news", port, Guid.NewGuid()))
            using (var guest = Peer("news", -1, Guid.NewGuid()))
            {
                // the host monitors the whole board (two articles), the guest one article of it
                var hostService = (MemoryService)host.Service;
                var key1 = hostService.AddArticle(host.Board, "1", "one").Key;
                var key2 = hostService.AddArticle(host.Board, "2", "two").Key;
                // The guest's article lives in the guest's own service, which gets no comments, so
                // anything it receives must come from the host.
                var guestArticle = ((MemoryService)guest.Service).AddArticle(guest.Board, "1", "one").GetArticle();
                host.PrepareFetchForBoard();
                host.StartFetch(null);
                guest.PrepareFetchForArticle(key1);
                guest.StartFetch(guestArticle);
                Connect(guest, port);
                // The host is expected to report 1 subscription and the guest 2 before any comment
                // is sent.
                WaitUntil(() => Status(host, "p2p:subscribed") == "1" && Status(guest, "p2p:subscribed") == "2");

                var received = new List<string>();
                var others = 0;
                // Each entry records article name, first body line and whether the comment came
                // from the peer network.
                guest.OnReceiveComment += (k, c) => { lock (received) received.Add(k.Name + ":" + c.Body[0] + ":" + c.Type.FromPeerNetwork()); };
                guest.OnSupressComment += (k, c) => Interlocked.Increment(ref others);
                guest.OnHitCache += (k, c) => Interlocked.Increment(ref others);
                // Suppressions and cache hits on either side are counted together and must stay at
                // zero.
                host.OnHitCache += (k, c) => Interlocked.Increment(ref others);
                var hostBoost = new ManualResetEventSlim();
                var guestBoost = new ManualResetEventSlim();
                host.OnBoostDuration += (m, d) => hostBoost.Set();
                guest.OnBoostDuration += (m, d) => guestBoost.Set();

                // the host reads every 10 s: RETRIEVE makes it read at once
                hostService.AddComment(key1, "hello");
                hostService.AddComment(key2, "unsubscribed");
                var toHost = guest.PeerManager.GetSessions().Single();
                // Both articles are requested, but only key1 is subscribed, so only "1:hello:True"
                // is expected to arrive.
                toHost.SendAsync("RETRIEVE", key1.ToString(), key2.ToString());
                WaitUntil(() => { lock (received) return received.Count > 0; });

                // a BOOST each way, after anything the comment could have caused
                toHost.SendAsync("BOOST", "2.5");
                Assert.True(hostBoost.Wait(5000));
                // The BOOST value is taken in seconds: "2.5" sets the host's channel duration to
                // 2.5 s.
                Assert.Equal(TimeSpan.FromSeconds(2.5), host.ChannelManager.Duration);
                host.PeerManager.GetSessions().Single().SendAsync("BOOST", "3");
                Assert.True(guestBoost.Wait(5000));

                Assert.Equal(new[] { "1:hello:True" }, received);
                Assert.Equal(0, others);
                // The host only sent comments, so its count of comments received from peers stays
                // "0".
                Assert.Equal("0", StatusOf(host, SubsystemType.DataManager, "mgr:received(p2p)"));

                host.ShutdownAsync();
                guest.ShutdownAsync();
                // Waiting on a separate thread lets Join bound both shutdowns at 5 s.
                var waiter = new Thread(() => { host.WaitForShutdown(); guest.WaitForShutdown(); });
                waiter.Start();
                Assert.True(waiter.Join(5000));
                Assert.Empty(host.PeerManager.GetSessions());
                Assert.Equal("0", Status(guest, "p2p:sessions"));
            }
        }

        [Fact]
        public void CommentOfAnArticleNotMonitoredIsSuppressed_ScheduledOnlyWhenAllAre()
        {
            var port = FreePort();
            using (var host = Peer("news", port, Guid.NewGuid()))
            using (var guest = Peer("news", -1, Guid.NewGuid()))
            using (var sched = new DataScheduler(host))
            {
                var service = (MemoryService)host.Service;
                var watched = service.AddArticle(host.Board, "1", "one");
                // The host fetches only the first article, so the second is not monitored.
                var other = service.AddArticle(host.Board, "2", "two").Key;
                host.PrepareFetchForArticle(watched.Key);
                host.StartFetch(watched.GetArticle());
                var suppressed = new List<int>();
                var scheduled = new List<int>();
                host.OnSupressComment += (k, c) => { lock (suppressed) suppressed.Add(c.Number); };
                sched.OnSchedule += m => { lock (scheduled) scheduled.Add(m.Number); };
                // A zero constant interval lets a scheduled comment be reported without delay.
                sched.SetIntervalModeToConstant(TimeSpan.Zero);
                sched.Start();
                Connect(guest, port);
                WaitUntil(() => guest.PeerManager.GetSessions().Length == 1);

                // a peer may send a comment that was not subscribed to
                Action<int> send = n => guest.PeerManager.GetSessions().Single().SendAsync("COMMENT", other.ToString(), n.ToString(),
                    DateTime.UtcNow.Ticks.ToString(), "1", "3", "off " + n, "name", "sage", DateTime.UtcNow.ToString("o"));
                // The first comment is suppressed and not scheduled; after ScheduleAllComments is
                // set, the second is both suppressed and scheduled.
                send(1);
                WaitUntil(() => { lock (suppressed) return suppressed.Count == 1; });
                sched.ScheduleAllComments = true;
                send(2);
                WaitUntil(() => { lock (scheduled) return scheduled.Count == 1; });
                Assert.Equal(new[] { 2 }, scheduled);
                Assert.Equal(new[] { 1, 2 }, suppressed);
            }
        }

        [Fact]
        public void PeerOfAnotherBoardOrOfOurIdGetsNoSession()
        {
            var port = FreePort();
            var id = Guid.NewGuid();
            using (var host = Peer("news", port, id))
            using (var stranger = Peer("sports", -1, Guid.NewGuid()))
            using (var twin = Peer("news", -1, id))
            {
                var established = 0;
                // Sessions established on any of the three managers are counted, and none are
                // expected.
                foreach (var m in new[] { host, stranger, twin }) m.PeerManager.OnDidEstablishSession += s => Interlocked.Increment(ref established);
                Connect(stranger, port);
                Connect(twin, port);
                // The host refuses twice, once for the other board and once for its own id, and
                // each caller counts one refusal.
                WaitUntil(() => Status(host, "p2p:refused") == "2" && Status(stranger, "p2p:refused") == "1" && Status(twin, "p2p:refused") == "1");
                Assert.Equal(0, established);
                Assert.Empty(host.PeerManager.GetSessions());
                Assert.Equal("0", Status(twin, "p2p:sessions"));
            }
        }
    }
}
