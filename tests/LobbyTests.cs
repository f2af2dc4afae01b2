/*
 * Tests NetUtility's lobby calls and DataManager query broadcasting, each test in a fresh
 * temporary working directory. The constructor writes an RSA key pair there as private.key and
 * lobby.key and starts a LobbyServer with lobby.key and version "2.0.1". It then points the
 * process-wide default web proxy at that server. Dispose stops the server, restores the proxy and
 * working directory, and deletes the folder. The query tests read back the files a DataManager
 * writes under "Queries": one per command, holding the asker's line and one line per answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Ixrodor.Lobby;
using Xunit;

namespace Ixrodor.Tests
{
    // Lobby calls and queries, against the lobby stand-in (stubs/lobby) reached through the proxy setting.
    public class LobbyTests : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can put back the process-wide proxy that the constructor replaces.
        /// </summary>
        readonly IWebProxy savedProxy = WebRequest.DefaultWebProxy;
        readonly string savedDir = Environment.CurrentDirectory;
        readonly string dir = Path.Combine(Path.GetTempPath(), "lobby-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Static, so one key pair serves every test in the class; each test writes it into its own
        /// directory.
        /// </summary>
        static readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        readonly LobbyServer lobby;

        public LobbyTests()
        {
            Directory.CreateDirectory(dir);
            // Relative paths such as "private.key" and "Queries" resolve against this directory
            // for the rest of the test.
            Environment.CurrentDirectory = dir;
            File.WriteAllText("private.key", rsa.ToXmlString(true));
            File.WriteAllText("lobby.key", rsa.ToXmlString(false));
            // The server gets the full path of the public-key file and the version string that
            // GetLatestApplicationVersion is expected to return.
            lobby = new LobbyServer(0, Path.Combine(dir, "lobby.key"), "2.0.1");
            // Web requests that use the default proxy now go through the lobby server, so
            // NetUtility's lobby addresses are answered by it.
            WebRequest.DefaultWebProxy = new WebProxy(lobby.ProxyUrl);
        }

        public void Dispose()
        {
            lobby.Stop();
            WebRequest.DefaultWebProxy = savedProxy;
            Environment.CurrentDirectory = savedDir;
            // The recursive delete also removes the key files and any Queries folder written
            // during the test.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LobbyCallsAnswer()
        {
            // The returned key must be the XML of the shared pair's public half, the same text
            // written to lobby.key.
            Assert.Equal(rsa.ToXmlString(false), NetUtility.GetPulicKey());
            Assert.Equal(IPAddress.Loopback, NetUtility.GetGlobalAddress()); // taken out of <ixrodor:response>
            Assert.Equal("2.0.1", NetUtility.GetLatestApplicationVersion()); // plain text as it is
            Assert.Equal("127.0.0.1", NetUtility.QueryOfficialServer("getip.php", true));
            // Requests records every URL the server saw; none may start with the second lobby
            // address plus "current" when the first host answers.
            Assert.DoesNotContain(lobby.Requests, u => u.StartsWith(NetUtility.LobbyUri2 + "current"));
        }

        [Fact]
        public void MirrorAnswersWhenTheFirstHostIsDown()
        {
            // With the first lobby host marked down, the same four answers are still expected.
            lobby.DownHosts.Add(new Uri(NetUtility.LobbyUri1).Host);
            Assert.Equal(rsa.ToXmlString(false), NetUtility.GetPulicKey());
            Assert.Equal(IPAddress.Loopback, NetUtility.GetGlobalAddress());
            Assert.Equal("2.0.1", NetUtility.GetLatestApplicationVersion());
            Assert.Equal("127.0.0.1", NetUtility.QueryOfficialServer("getip.php", true));
        }

        [Fact]
        public void NullWhenNoLobbyAnswers()
        {
            // With the server stopped, nothing answers through the proxy, and each call is
            // expected to return null rather than throw.
            lobby.Stop();
            Assert.Null(NetUtility.GetPulicKey());
            Assert.Null(NetUtility.GetGlobalAddress());
            Assert.Null(NetUtility.GetLatestApplicationVersion());
            Assert.Null(NetUtility.QueryOfficialServer("getip.php", true));
        }

        // A DataManager over its own MemoryService (same domain and board name), listening when port > 0.
        static DataManager Peer(int port, Guid id)
        {
            // Every peer built here uses the board name "news", so peers of these tests share one
            // board.
            return PeerTests.Peer("news", port, id);
        }

        // The query files by command: the asker's line, then one line per answer.
        // Read sharing writes: Mono refuses an answer's append while a file is open without FileShare.Write.
        static Dictionary<string, string[]> Queries()
        {
            // Files with no lines are dropped; field 3 of the asker's tab-separated line, the
            // command, is the key. Two files with the same command would make ToDictionary throw.
            return Directory.GetFiles("Queries").Select(f =>
            {
                using (var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }).Where(l => l.Length > 0).ToDictionary(l => l[0].Split('\t')[3]);
        }

        [Fact]
        public void QueryIsAnsweredByThePeersHandlersAndDecrypted()
        {
            var port = LocalHttp.FreePort();
            var askedId = Guid.NewGuid();
            using (var asked = Peer(port, askedId))
            using (var scheduler = new DataScheduler(asked))
            using (var asker = Peer(-1, Guid.NewGuid()))
            {
                // A constant 3-second interval, which the ScheduleDelay answer below must report
                // as "00:00:03/M".
                scheduler.SetIntervalModeToConstant(TimeSpan.FromSeconds(3));
                // TEST/ECHO has both a global handler and the asked peer's own "test/echo"
                // handler, and the test expects the peer's answer, "True a,b".
                DataManager.RegisterGlobalQueryHandler("TEST/ECHO", (m, q, c, a) => "global");
                DataManager.RegisterGlobalQueryHandler("TEST/GLOBAL", (m, q, c, a) => "global " + c);
                // For the arguments "a", "b" on the asked manager this yields "True a,b".
                asked.RegisterQueryHandler("test/echo", (m, q, c, a) => (m == asked) + " " + string.Join(",", a));
                PeerTests.Connect(asker, port);
                // Waits until the asker holds a session with the asked peer, so the broadcasts
                // have a receiver.
                UtilityTests.Until(() => asker.PeerManager.GetSessions().Length > 0);

                // NO/SUCH has no handler, so its file is expected to keep only the asker's line.
                foreach (var c in new[] { "NO/SUCH", NetworkQueries.ScheduleDelay, "TEST/GLOBAL" }) asker.BroadcastQuery(c);
                asker.BroadcastQuery("TEST/ECHO", "a", "b");
                var queries = Queries();
                // Polls up to 250 times at 20 ms, about 5 s, until three files hold exactly two
                // lines: the asker's line plus one answer each.
                for (var i = 0; i < 250 && queries.Values.Count(l => l.Length == 2) < 3; i++, queries = Queries()) Thread.Sleep(20);

                // The asker's line ends with the board, then "1", the command and its arguments,
                // all tab-separated.
                Assert.EndsWith("/news\t1\tTEST/ECHO\ta\tb", queries["TEST/ECHO"][0]);
                var answer = queries["TEST/ECHO"][1].Split('\t');
                // In an answer line, field 2 is the answering peer's id and field 5 the handler's
                // result.
                Assert.Equal(new[] { askedId.ToString(), "True a,b" }, new[] { answer[2], answer[5] });
                Assert.EndsWith("\t00:00:03/M", queries[NetworkQueries.ScheduleDelay][1]);
                Assert.EndsWith("\tglobal TEST/GLOBAL", queries["TEST/GLOBAL"][1]);
                Assert.Single(queries["NO/SUCH"]);
            }
        }

        [Fact]
        public void NoQueryWithoutPeers()
        {
            using (var alone = Peer(-1, Guid.NewGuid()))
            {
                alone.BroadcastQuery("TEST/ECHO");
                // With no peer the broadcast writes nothing; GetFiles would throw if the folder
                // were missing, so the folder is expected to exist but stay empty.
                Assert.Empty(Directory.GetFiles("Queries"));
            }
        }
    }
}
