/*
 * Links peers of one board over TCP. A Listener thread accepts incoming connections and a
 * Connector maintainer dials the registered nodes, waiting RetryInterval between rounds; both hand
 * each socket to Add, which creates a Session, queues HELLO and starts it. Every frame a session
 * reads comes back through Dispatch, which establishes the session on a valid HELLO, answers with
 * the current SUBSCRIBE list, and then routes SUBSCRIBE, COMMENT or any other command. Broadcast
 * sends a comment to each established session subscribed to its article. The lock on sessions also
 * guards shutdown, listener, connector and subscriptions, and once shutdown is set no session is
 * added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixrodor.Providers.P2P
{
    public class PeerManager : DisposableImpl
    {
        public event SessionHandler OnDidEstablishSession;
        public event DirectiveHandler OnReceiveDirective;
        public event PeerCommentHandler OnReceiveComment;

        /// <summary>
        /// Each of these is sent as the first string of a frame; any other command goes to
        /// OnReceiveDirective.
        /// </summary>
        const string HelloCommand = "HELLO", SubscribeCommand = "SUBSCRIBE", CommentCommand = "COMMENT";
        static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(10);
        static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

        readonly Guid peerId;
        readonly Service service;
        readonly BoardKey boardKey;
        readonly int port;
        readonly List<Session> sessions = new List<Session>();
        /// <summary>
        /// Keyed by endpoint, so registering the same endpoint again only replaces its time.
        /// </summary>
        readonly Dictionary<IPEndPoint, DateTime> nodes = new Dictionary<IPEndPoint, DateTime>();
        /// <summary>
        /// Article keys as strings. They are sent to each session as it establishes, and again to
        /// all established sessions when Subscribe replaces them.
        /// </summary>
        string[] subscriptions = new string[0];
        Listener listener;
        Connector connector;
        bool shutdown;
        /// <summary>
        /// Incremented with Interlocked and read without a lock by ReportStatus.
        /// </summary>
        int perf_sent, perf_received, perf_refused;

        public PeerManager(Guid peerId, Service service, BoardKey boardKey, int port)
        {
            this.peerId = peerId;
            this.service = service;
            this.boardKey = boardKey;
            this.port = port;
        }

        /// <summary>
        /// Only requests shutdown and does not wait; WaitForShutdown does the waiting.
        /// </summary>
        protected override void DisposeImpl()
        {
            ShutdownAsync();
        }

        public int ListeningPort { get { return port; } }

        public void StartToListen()
        {
            lock (sessions)
            {
                // A port of zero or less turns listening off. A second call, or a call after
                // shutdown, does nothing, so the TcpListener is bound at most once.
                if (shutdown || listener != null || port <= 0) return;
                var tcp = new TcpListener(IPAddress.Any, port);
                tcp.Start();
                listener = new Listener(this, tcp);
            }
            listener.Start();
        }

        public void StartToCollaborate()
        {
            lock (sessions)
            {
                if (shutdown || connector != null) return;
                connector = new Connector(this);
            }
            connector.Start();
            // Asks for a first round now instead of after an interval.
            connector.RequestMaintaining();
        }

        public void RegisterNode(IPEndPoint endPoint, DateTime time)
        {
            lock (nodes) nodes[endPoint] = time;
            // Before StartToCollaborate the node is only stored; afterwards it wakes the connector
            // for a round now.
            if (connector != null) connector.RequestMaintaining();
        }

        TimeSpan? ConnectToNodes()
        {
            IPEndPoint[] targets;
            // Taking a copy of the keys means nodes stays unlocked during connects that can last
            // up to ConnectTimeout each.
            lock (nodes) targets = nodes.Keys.ToArray();

            foreach (var node in targets)
            {
                lock (sessions)
                {
                    if (shutdown) break;
                    // Only dialed sessions carry a Node; incoming ones have null, so a link the
                    // peer opened to us does not stop us from dialing it.
                    if (sessions.Any(s => node.Equals(s.Node))) continue;
                }
                var client = new TcpClient(node.AddressFamily);
                try
                {
                    // Waits at most five seconds. A timeout, or a failed connect surfacing through
                    // Wait, closes the client and moves on to the next node.
                    if (!client.ConnectAsync(node.Address, node.Port).Wait(ConnectTimeout)) throw new TimeoutException();
                }
                catch (Exception)
                {
                    client.Close();
                    continue;
                }
                Add(client, node);
            }
            // Returns the same ten-second wait whether or not any connect succeeded, so
            // unreachable nodes are retried every round.
            return (RetryInterval);
        }

        /// <summary>
        /// node is null for a connection accepted by the Listener.
        /// </summary>
        void Add(TcpClient client, IPEndPoint node)
        {
            Session session;
            lock (sessions)
            {
                // Checked under the lock, so no session can be added after ShutdownAsync has taken
                // its copy of the list.
                if (shutdown)
                {
                    client.Close();
                    return;
                }
                session = new Session(this, client, node);
                sessions.Add(session);
            }
            var version = Utility.ProgramVersion == null ? null : Utility.ProgramVersion.ToString();
            // The argument order is the one Dispatch checks: protocol version, peer id, program
            // version (null if unknown), board key. Both ends send HELLO, so each side establishes
            // on the other's.
            session.SendAsync(HelloCommand, Protocol.Version.ToString(), peerId.ToString(), version, boardKey.ToString());
            // HELLO is queued before the session's threads start, so it is the first frame
            // written.
            session.Start();
        }

        internal void Remove(Session session)
        {
            lock (sessions) sessions.Remove(session);
        }

        /// <summary>
        /// Runs on the session's reading thread, once per frame.
        /// </summary>
        internal void Dispatch(Session session, string command, string[] args)
        {
            Interlocked.Increment(ref perf_received);

            if (session.ShutdownRequested) return;
            if (!session.Established)
            {
                Guid id;
                // The first frame must be HELLO with at least four arguments, a parseable peer id
                // other than our own (a link to ourselves is refused) and the same board key;
                // anything else is counted as refused and ends the session.
                if (command != HelloCommand || args.Length < 4 || !Guid.TryParse(args[1], out id) || id == peerId || args[3] != boardKey.ToString())
                {
                    Interlocked.Increment(ref perf_refused);
                    session.ShutdownAsync();
                    return;
                }
                session.ProtocolVersion = int.Parse(args[0]);
                session.PeerId = id;
                session.ProgramVersion = args[2] == null ? null : new Version(args[2]);
                // Setting Established and sending SUBSCRIBE under the same lock as Subscribe means
                // a concurrent Subscribe either sees this session and sends it the new list, or
                // finishes first so that its list is the one sent here.
                lock (sessions)
                {
                    session.Established = true;
                    session.SendAsync(SubscribeCommand, subscriptions);
                }
                var handler = OnDidEstablishSession;
                if (handler != null) handler(session);
                return;
            }

            switch (command)
            {
                case SubscribeCommand:
                    // Replaces the whole set; a SUBSCRIBE with no arguments clears it.
                    session.Subscriptions = new HashSet<ArticleKey>(args.Select(ArticleKey.Parse));
                    break;

                // Layout built by Broadcast: key, number, ticks, body line count, data count or
                // -1, then the body lines and then the data lines. For example, 2 body lines and
                // no data give args[3]="2", args[4]="-1", body=args[5..6] and data null.
                case CommentCommand:
                    {
                        var number = int.Parse(args[1]);
                        var bodyLength = int.Parse(args[3]);
                        var body = args.Skip(5).Take(bodyLength).ToArray();
                        var data = args[4] == "-1" ? null : args.Skip(5 + bodyLength).ToArray();
                        // The PeerNetwork flag is added to whatever the service reports for this
                        // comment.
                        var type = service.CheckCommentType(number, body, data) | CommentType.PeerNetwork;
                        var comment = new Comment(number, new DateTime(long.Parse(args[2]), DateTimeKind.Utc), body, data, type);
                        var handler = OnReceiveComment;
                        if (handler != null) handler(session, ArticleKey.Parse(args[0]), comment);
                    }
                    break;

                default:
                    {
                        var handler = OnReceiveDirective;
                        if (handler != null) handler(session, command, args);
                    }
                    break;
            }
        }

        public void Subscribe(ArticleKey[] keys)
        {
            lock (sessions)
            {
                subscriptions = keys.Select(key => key.ToString()).ToArray();
                // Sessions not yet established get the new list with their HELLO answer instead.
                foreach (var session in sessions.Where(s => s.Established)) session.SendAsync(SubscribeCommand, subscriptions);
            }
        }

        public void Broadcast(object source, ArticleKey articleKey, Comment comment)
        {
            var head = new[] { articleKey.ToString(), comment.Number.ToString(), comment.Time.Ticks.ToString(), comment.Body.Length.ToString(), comment.Data == null ? "-1" : comment.Data.Length.ToString() };
            var args = head.Concat(comment.Body).Concat(comment.Data ?? new string[0]).ToArray();

            // source is compared by reference with each session, so passing the session a comment
            // arrived on keeps it from being echoed back; only sessions subscribed to the article
            // receive it.
            foreach (Session session in GetSessions())
            {
                if (session == source || !session.Subscriptions.Contains(articleKey)) continue;
                session.SendAsync(CommentCommand, args);
                Interlocked.Increment(ref perf_sent);
            }
        }

        public ISession[] GetSessions()
        {
            // A copy containing only established sessions, so callers can iterate without the
            // lock.
            lock (sessions) return (sessions.Where(s => s.Established).ToArray());
        }

        public void ReportStatus(Dictionary<string, string> dict)
        {
            var established = GetSessions().Cast<Session>().ToArray();
            dict["p2p:sessions"] = established.Length.ToString();
            dict["p2p:subscribed"] = established.Sum(s => s.Subscriptions.Count).ToString();
            lock (nodes) dict["p2p:nodes"] = nodes.Count.ToString();
            dict["p2p:sent"] = perf_sent.ToString();
            dict["p2p:received"] = perf_received.ToString();
            dict["p2p:refused"] = perf_refused.ToString();
        }

        /// <summary>
        /// shutdown is set under the lock first, so Add and the Start methods refuse from then on.
        /// It then asks the listener, the connector and every session to stop without waiting for
        /// them.
        /// </summary>
        public void ShutdownAsync()
        {
            Session[] targets;
            lock (sessions)
            {
                shutdown = true;
                targets = sessions.ToArray();
            }
            if (listener != null) listener.ShutdownAsync();
            if (connector != null) connector.ShutdownAsync();
            foreach (var session in targets) session.ShutdownAsync();
        }

        /// <summary>
        /// The session list is copied only after the listener and connector have exited, so no
        /// session can be added after the copy.
        /// </summary>
        public void WaitForShutdown()
        {
            if (listener != null) listener.WaitForExit();
            if (connector != null) connector.WaitForExit();

            Session[] targets;
            lock (sessions) targets = sessions.ToArray();
            foreach (var session in targets) session.WaitForExit();
        }

        sealed class Listener : Producer<TcpClient>
        {
            readonly PeerManager manager;
            readonly TcpListener tcp;

            public Listener(PeerManager manager, TcpListener tcp)
            {
                this.manager = manager;
                this.tcp = tcp;
            }

            protected override TcpClient RetrievePacket()
            {
                // Blocks until a client connects. RequestShutdown stops the TcpListener, which
                // makes this call throw, and the exception hook below then ends the thread.
                return (tcp.AcceptTcpClient());
            }

            protected override void DispatchPacket(TcpClient client)
            {
                manager.Add(client, null);
            }

            protected override bool ProcessProducerException(Exception ex)
            {
                // Any accept error stops accepting for good.
                return (false);
            }

            protected override void RequestShutdown()
            {
                tcp.Stop();
            }
        }

        sealed class Connector : Maintainer
        {
            readonly PeerManager manager;

            public Connector(PeerManager manager)
            {
                this.manager = manager;
            }

            protected override TimeSpan? Maintain()
            {
                return (manager.ConnectToNodes());
            }
        }
    }
}
