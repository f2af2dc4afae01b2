using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
    public class PeerTests
    {
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 250 && !condition(); i++) Thread.Sleep(20);
            Assert.True(condition());
        }

        static string Status(DataManager manager, string key)
        {
            var dict = new Dictionary<string, string>();
            manager.ReportStatus(dict, SubsystemType.PeerToPeerNetwork);
            return dict[key];
        }

        // A DataManager over its own MemoryService; it listens on port when port > 0.
        static DataManager Peer(string boardName, int port, Guid id)
        {
            var manager = new DataManager(new MemoryService().AddBoard(boardName));
            manager.PreparePeer(id, port);
            manager.StartPeering();
            return manager;
        }

        static void Connect(DataManager from, int port)
        {
            from.RegisterNode(new IPEndPoint(IPAddress.Loopback, port), DateTime.Now);
            from.StartToCollaborate();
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
                foreach (var m in new[] { host, stranger, twin }) m.PeerManager.OnDidEstablishSession += s => Interlocked.Increment(ref established);
                Connect(stranger, port);
                Connect(twin, port);
                WaitUntil(() => Status(host, "p2p:refused") == "2" && Status(stranger, "p2p:refused") == "1" && Status(twin, "p2p:refused") == "1");
                Assert.Equal(0, established);
                Assert.Empty(host.PeerManager.GetSessions());
                Assert.Equal("0", Status(twin, "p2p:sessions"));
            }
        }
    }
}
