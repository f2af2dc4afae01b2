using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Ixrodor.Lobby;
using Xunit;

namespace Ixrodor.Tests
{
    // J8 lobby calls and J22 queries, against the lobby stand-in (stubs/lobby) reached through the proxy setting.
    public class LobbyTests : IDisposable
    {
        readonly IWebProxy savedProxy = WebRequest.DefaultWebProxy;
        readonly string savedDir = Environment.CurrentDirectory;
        readonly string dir = Path.Combine(Path.GetTempPath(), "lobby-" + Guid.NewGuid().ToString("N"));
        readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        readonly LobbyServer lobby;

        public LobbyTests()
        {
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            File.WriteAllText("private.key", rsa.ToXmlString(true));
            File.WriteAllText("lobby.key", rsa.ToXmlString(false));
            lobby = new LobbyServer(0, Path.Combine(dir, "lobby.key"), "2.0.1");
            WebRequest.DefaultWebProxy = new WebProxy(lobby.ProxyUrl);
        }

        public void Dispose()
        {
            lobby.Stop();
            WebRequest.DefaultWebProxy = savedProxy;
            Environment.CurrentDirectory = savedDir;
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LobbyCallsAnswer()
        {
            Assert.Equal(rsa.ToXmlString(false), NetUtility.GetPulicKey());
            Assert.Equal(IPAddress.Loopback, NetUtility.GetGlobalAddress()); // taken out of <ixrodor:response>
            Assert.Equal("2.0.1", NetUtility.GetLatestApplicationVersion()); // plain text as it is
            Assert.Equal("127.0.0.1", NetUtility.QueryOfficialServer("getip.php", true));
            Assert.DoesNotContain(lobby.Requests, u => u.StartsWith(NetUtility.LobbyUri2 + "current"));
        }

        [Fact]
        public void MirrorAnswersWhenTheFirstHostIsDown()
        {
            lobby.DownHosts.Add(new Uri(NetUtility.LobbyUri1).Host);
            Assert.Equal(rsa.ToXmlString(false), NetUtility.GetPulicKey());
            Assert.Equal(IPAddress.Loopback, NetUtility.GetGlobalAddress());
            Assert.Equal("2.0.1", NetUtility.GetLatestApplicationVersion());
            Assert.Equal("127.0.0.1", NetUtility.QueryOfficialServer("getip.php", true));
        }

        [Fact]
        public void NullWhenNoLobbyAnswers()
        {
            lobby.Stop();
            Assert.Null(NetUtility.GetGlobalAddress());
            Assert.Null(NetUtility.GetLatestApplicationVersion());
            Assert.Null(NetUtility.QueryOfficialServer("getip.php", true));
        }
    }
}
