using System;
using System.Collections.Generic;
using System.Net;

namespace Ixrodor.Providers.P2P
{
    public delegate void SessionHandler(ISession session);
    public delegate bool DirectiveHandler(ISession session, string command, string[] args);
    public delegate void PeerCommentHandler(object source, ArticleKey articleKey, Comment comment);

    public interface ISession
    {
        void SendAsync(string command, params string[] args);
        IPEndPoint RemoteEndPoint { get; }
        Guid PeerId { get; }
        Version ProgramVersion { get; }
        int ProtocolVersion { get; }
    }

    public static class Protocol
    {
        public const int Version = 1;
        public const int VersionToQuery = 1;
    }

    public class PeerManager : DisposableImpl
    {
        public event SessionHandler OnDidEstablishSession;
        public event DirectiveHandler OnReceiveDirective;
        public event PeerCommentHandler OnReceiveComment;
        public PeerManager(Guid peerId, Service service, BoardKey boardKey, int port) { }
        public int ListeningPort { get { return 0; } }
        public void StartToListen() { }
        public void StartToCollaborate() { }
        public void RegisterNode(IPEndPoint endPoint, DateTime time) { }
        public void Subscribe(ArticleKey[] keys) { }
        public void Broadcast(object source, ArticleKey articleKey, Comment comment) { }
        public ISession[] GetSessions() { return null; }
        public void ReportStatus(Dictionary<string, string> dict) { }
        public void ShutdownAsync() { }
        public void WaitForShutdown() { }
        protected override void DisposeImpl() { }
    }
}
