/*
 * Routes comments from two sources into one QueueMessage pipeline: a thread provider built by
 * exactly one PrepareFetch method, and a peer network built by PreparePeer. The pipeline drops
 * exact repeats, relays comments to peers, drops loosely equal repeats, and then raises
 * OnReceiveComment for monitored articles or OnSupressComment for the rest. StartFetch,
 * StartPeering and StartToCollaborate throw if their prepare step has not run. Peer directives
 * also carry a query exchange: BroadcastQuery logs and sends QUERY, a peer runs a registered
 * handler and replies with an encrypted ANSWER, and the reply is decrypted and appended to that
 * query's file under Queries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Ixrodor.Providers;
using Ixrodor.Providers.P2P;


namespace Ixrodor
{
    public partial class DataManager : DisposableImpl
    {
        /// <summary>
        /// Each add and remove accessor locks on the instance, so subscribers may attach from any
        /// thread; the raising code reads the backing fields directly.
        /// </summary>
        public event Lambda OnDestroyed { [MethodImpl(MethodImplOptions.Synchronized)] add { onDestroyed += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { onDestroyed -= value; } }
        public event CommentHandler OnReceiveComment { [MethodImpl(MethodImplOptions.Synchronized)] add { onReceiveComment += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { onReceiveComment -= value; } }
        public event CommentHandler OnSupressComment { [MethodImpl(MethodImplOptions.Synchronized)] add { onSupressComment += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { onSupressComment -= value; } }
        public event CommentHandler OnHitCache { [MethodImpl(MethodImplOptions.Synchronized)] add { onHitCache += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { onHitCache -= value; } }
        public event StatusHandler OnBoostDuration { [MethodImpl(MethodImplOptions.Synchronized)] add { onBoostDuration += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { onBoostDuration -= value; } }

        CommentHandler onReceiveComment;
        CommentHandler onSupressComment;
        CommentHandler onHitCache;
        StatusHandler onBoostDuration;

        readonly Service service;
        readonly Board board;
        ThreadManager provider;
        PeerManager p2pnet;

        public const int DefaultListenPort = 38151;

        /// <summary>
        /// Interlocked increments these counters on receive and queue paths; ReportStatus reads
        /// them without a lock.
        /// </summary>
        int perf_received_2ch, perf_received_p2p;
        int perf_queued;
        /// <summary>
        /// Filters exact repeats for ten minutes using CommentCache's own equality; Add returning
        /// false is treated as "already seen".
        /// </summary>
        readonly CacheList<CommentCache> cache = new CacheList<CommentCache>(TimeSpan.FromMinutes(10), "DataManager:cache");
        /// <summary>
        /// Second filter, held five minutes, that treats comments as equal when article key, body
        /// and data match, even if other fields differ.
        /// </summary>
        readonly CacheList<CommentCache> looseCache = new CacheList<CommentCache>(TimeSpan.FromMinutes(5), "DataManager:cache2", new LooseComparer());
        class LooseComparer : IEqualityComparer<CommentCache>
        {
            public bool Equals(CommentCache x, CommentCache y) { return x.ArticleKey == y.ArticleKey && Utility.AreEqual(x.Comment.Body, y.Comment.Body) && Utility.AreEqual(x.Comment.Data, y.Comment.Data); }
            /// <summary>
            /// The hash covers the article key and the non-null Data items XORed together, and
            /// leaves the body out; two identical items cancel, so Data of two equal strings hashes
            /// like no Data.
            /// </summary>
            public int GetHashCode(CommentCache obj) { var r = obj.ArticleKey.GetHashCode(); if (obj.Comment.Data != null) { for (var i = 0; i < obj.Comment.Data.Length; i++) { var item = obj.Comment.Data[i]; if (item != null) r ^= item.GetHashCode(); } } return r; }
        }


        public DataManager(Board board)
        {
            this.service = board.Service;
            this.board = board;
        }


        Lambda onDestroyed;
        /// <summary>
        /// Provider and peer manager are released before the caches, and OnDestroyed fires last,
        /// once everything is torn down.
        /// </summary>
        protected override void DisposeImpl()
        {
            Utility.DisposeIfNotNull(provider);
            Utility.DisposeIfNotNull(p2pnet);

            looseCache.Dispose();
            cache.Dispose();

            if (onDestroyed != null) onDestroyed.Invoke();
        }


        public Service Service { get { return service; } }
        public Board Board { get { return board; } }
        public ThreadManager ChannelManager { get { return (provider); } }
        public PeerManager PeerManager { get { return (p2pnet); } }


        /// <summary>
        /// Each PrepareFetch variant may run only once per manager; a second call of any variant
        /// throws InvalidOperationException because provider is already set.
        /// </summary>
        public void PrepareFetchForArticleSeries(string articleTitle)
        {
            if (provider != null) throw new InvalidOperationException();

            provider = ThreadManager.CreateForArticleSeries(Board, articleTitle);
            PostprocessForPrepareFetch();
        }

        public void PrepareFetchForFilteredArticles(string filterExpression)
        {
            if (provider != null) throw new InvalidOperationException();

            provider = ThreadManager.CreateForFilteredArticles(Board, filterExpression);
            PostprocessForPrepareFetch();
        }

        public void PrepareFetchForArticle(ArticleKey bindingArticle)
        {
            if (provider != null) throw new InvalidOperationException();

            provider = ThreadManager.CreateForArticle(Board);
            PostprocessForPrepareFetch();
        }

        public void PrepareFetchForBoard()
        {
            if (provider != null) throw new InvalidOperationException();

            provider = ThreadManager.CreateForBoard(Board);
            PostprocessForPrepareFetch();
        }

        /// <summary>
        /// Requires provider to be set, and each call adds another set of handlers. Provider
        /// comments count as 2ch receipts and enter the queue with a null source. Joining or
        /// leaving an article resends the subscription list to peers.
        /// </summary>
        public void PostprocessForPrepareFetch()
        {
            provider.OnReceiveComment += (article, comment) =>
            {
                Interlocked.Increment(ref perf_received_2ch);
                QueueMessage(null, article.Key, comment);
            };
            provider.OnJoinArticle += article => NotifySubscriptions();
            provider.OnExitArticle += article => NotifySubscriptions();
        }

        /// <summary>
        /// Sends peers the full current list of monitored article keys. Does nothing until both the
        /// provider and the peer manager exist; it runs on new sessions and on article join or
        /// exit.
        /// </summary>
        void NotifySubscriptions()
        {
            if (p2pnet == null) return;
            if (provider == null) return;
            p2pnet.Subscribe(provider.GetMonitoringArticles().Select(a => a.Key).ToArray());
        }

        /// <summary>
        /// Requires one of the PrepareFetch methods to have run first.
        /// </summary>
        public void StartFetch(Article article)
        {
            if (provider == null) throw new InvalidOperationException("Provider is not prepared");

            provider.Start(article);
        }


        /// <summary>
        /// Only one peer manager per DataManager; its session, directive and comment events are
        /// wired here. The one-argument overload passes -1, and StartPeering listens only when
        /// ListeningPort is positive.
        /// </summary>
        public void PreparePeer(Guid peerId, int port)
        {
            if (p2pnet != null) throw new InvalidOperationException();

            p2pnet = new PeerManager(peerId, service, Board.Key, port);
            p2pnet.OnDidEstablishSession += (this.p2pnet_OnDidEstablishSession);
            p2pnet.OnReceiveDirective += this.p2pnet_OnReceiveDirective;
            p2pnet.OnReceiveComment += this.p2pnet_OnReceiveMessage;
        }

        public void PreparePeer(Guid peerId)
        {
            PreparePeer(peerId, -1);
        }

        void p2pnet_OnDidEstablishSession(ISession session)
        {
            NotifySubscriptions();
        }

        /// <summary>
        /// Commands match case-insensitively through ToUpper. Returns true for BOOST, RETRIEVE,
        /// QUERY and ANSWER even when they do nothing, and false for anything else.
        /// </summary>
        bool p2pnet_OnReceiveDirective(ISession session, string command, string[] args)
        {
            switch (command.ToUpper())
            {
                case "BOOST":
                    if (provider != null)
                    {
                        // The argument is parsed as seconds, so "30" sets a 30-second duration;
                        // OnBoostDuration then reports the new value.
                        provider.Duration = TimeSpan.FromSeconds(double.Parse(args[0]));
                        if (onBoostDuration != null) onBoostDuration(this, provider.Duration);
                    }
                    return (true);

                case "RETRIEVE":
                    if (provider != null)
                    {
                        // Each argument is one article key. If Retrieve reports failure, the
                        // subscription list is resent to peers.
                        var fetch = args.Select(line => ArticleKey.Parse(line)).ToArray();
                        var successful = provider.Retrieve(fetch);
                        if (!successful) NotifySubscriptions();
                    }
                    return (true);

                // The arguments are query id, command, then handler arguments. An instance handler
                // takes precedence over a global one, and an unknown command is silently ignored.
                case "QUERY":
                    {
                        var qid = args[0];
                        var cmd = args[1];
                        QueryHandler handler;

                        if (!queryHandlers.TryGetValue(cmd, out handler))
                        {
                            globalQueryHandlers.TryGetValue(cmd, out handler);
                        }

                        if (handler != null)
                        {
                            // The handler and encryption run on a separate background thread, so
                            // directive processing returns immediately.
                            ThreadStart responder = () =>
                            {
                                Thread.CurrentThread.Name = "QUERY RESPONDER";
                                Thread.CurrentThread.IsBackground = true;

                                try
                                {
                                    // Send time is captured before the handler runs.
                                    var sentTime = Chronos.Now.ToString(QueryDateTimeFormat);
                                    var ans = handler(this, qid, cmd, args.Skip(2).ToArray());

                                    var bytes = Encoding.UTF8.GetBytes(ans);

                                    var publicKey = NetUtility.GetPulicKey();
                                    // With no public key available, no answer is sent.
                                    if (publicKey == null) return;

                                    // Hybrid encryption: a fresh Rijndael key and IV per answer,
                                    // the key wrapped with RSA using OAEP padding (the true flag),
                                    // and the IV sent as plain base64.
                                    RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                                    rsa.FromXmlString(publicKey);

                                    string algoName, ivString, keyString, encTextString;
                                    algoName = "Rijndael";
                                    using (var algo = SymmetricAlgorithm.Create(algoName))
                                    {
                                        algo.GenerateIV();
                                        algo.GenerateKey();

                                        ivString = Convert.ToBase64String(algo.IV);
                                        keyString = Convert.ToBase64String(rsa.Encrypt(algo.Key, true));
                                        rsa.Dispose();

                                        using (var ms = new MemoryStream())
                                        {
                                            using (var transform = algo.CreateEncryptor())
                                            {
                                                using (var cryptoStream = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                                                {
                                                    cryptoStream.Write(bytes, 0, bytes.Length);
                                                    cryptoStream.FlushFinalBlock();
                                                }
                                            }
                                            encTextString = Convert.ToBase64String(ms.ToArray());
                                        }
                                    }

                                    // The argument order must match the ANSWER case's indexes 0 to
                                    // 6. The plaintext byte count is sent so the receiver reads
                                    // exactly that many bytes from the decrypting stream.
                                    session.SendAsync("ANSWER", qid, sentTime, bytes.Length.ToString(), algoName, ivString, keyString, encTextString);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine(e);
                                }
                            };
                            new Thread(responder).Start();
                        }
                    }
                    return (true);

                case "ANSWER":
                    {
                        var qid = args[0];
                        var sentTime = args[1];
                        var byteLength = int.Parse(args[2]);
                        var algoName = args[3];

                        // These base64 decodes happen before the try, so malformed fields escape
                        // this handler instead of being printed.
                        var ivBytes = Convert.FromBase64String(args[4]);
                        var keyBytes = Convert.FromBase64String(args[5]);
                        var encryptedBytes = Convert.FromBase64String(args[6]);

                        var recvTime = Chronos.Now.ToString(QueryDateTimeFormat);
                        try
                        {
                            // The RSA private key is read as XML from private.key in the working
                            // directory on every answer.
                            var privateKey = System.IO.File.ReadAllText("private.key");
                            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                            rsa.FromXmlString(privateKey);
                            
                            var key = rsa.Decrypt(keyBytes, true);

                            string ansText;
                            using (var algo = SymmetricAlgorithm.Create(algoName))
                            {
                                using (var ms = new MemoryStream())
                                {
                                    ms.WriteBytes(encryptedBytes);
                                    ms.Position = 0;

                                    using (var transform = algo.CreateDecryptor(key, ivBytes))
                                    using (var cryptoStream = new CryptoStream(ms, transform, CryptoStreamMode.Read))
                                    {
                                        ansText = Encoding.UTF8.GetString(cryptoStream.ReadBytes(byteLength));
                                    }
                                }
                            }

                            // Locking serializes appends from concurrent answers. Path.GetFileName
                            // strips any directory part from the query id so the file resolves
                            // inside Queries. Each line records receive time, endpoint, peer id,
                            // program version, the sender's time and the answer text.
                            lock (this)
                            {
                                using (var tw = File.AppendText(Path.Combine("Queries", Path.GetFileName(qid) + ".txt")))
                                {
                                    tw.Write("{0}\t{1}\t{2}\t{3}\t{4}\t", recvTime, session.RemoteEndPoint, session.PeerId, session.ProgramVersion, sentTime);
                                    tw.WriteLine(ansText);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    }
                    return (true);
            }

            return (false);
        }

        /// <summary>
        /// A peer comment is counted, then dropped if its article is known and RegisterComment
        /// returns false. Comments for unknown articles go straight to the queue, tagged with the
        /// peer as source.
        /// </summary>
        void p2pnet_OnReceiveMessage(object source, ArticleKey articleKey, Comment comment)
        {
            Interlocked.Increment(ref perf_received_p2p);

            var article = service.FindArticle(articleKey);
            if (article != null && !article.RegisterComment(comment)) return;

            QueueMessage(source, articleKey, comment);
        }


        public void StartPeering()
        {
            if (p2pnet == null) throw new InvalidOperationException("P2P is not prepared");

            if (p2pnet.ListeningPort > 0)
            {
                p2pnet.StartToListen();
            }
        }

        public void StartToCollaborate()
        {
            if (p2pnet == null) throw new InvalidOperationException("P2P is not prepared");

            p2pnet.StartToCollaborate();
        }

        /// <summary>
        /// Ignored rather than thrown when PreparePeer has not run.
        /// </summary>
        public void RegisterNode(IPEndPoint entrynode, DateTime time)
        {
            if (p2pnet == null) return;

            p2pnet.RegisterNode(entrynode, time);
        }


        /// <summary>
        /// Returns at once after disposal, so late callbacks do nothing.
        /// </summary>
        void QueueMessage(object source, ArticleKey articleKey, Comment comment)
        {
            if (Disposed) return;

            var cacheItem = new CommentCache(articleKey, comment);
            // An exact repeat only raises OnHitCache; it is neither relayed nor counted.
            if (!cache.Add(cacheItem))
            {
                if (onHitCache != null) onHitCache(articleKey, comment);
                return;
            }

            // Only comments with a positive number are relayed. First-retrieve comments are
            // relayed only while under 20 seconds old (posted 12 s ago, relayed; 45 s ago, not).
            // Other types are always relayed.
            if (p2pnet != null && comment.Number > 0)
            {
                var wait = Chronos.UtcNow - comment.Time;
                var allowOffsetPenalty = wait.TotalSeconds < 20;
                if (!comment.Type.IsFirstRetrieve() || allowOffsetPenalty)
                {
                    p2pnet.Broadcast(source, articleKey, comment);
                }
            }

            // This check follows the relay step, so a loose repeat still reaches peers but is not
            // counted or raised.
            var countable = looseCache.Add(cacheItem);
            if (!countable) return;

            Interlocked.Increment(ref perf_queued);

            // Monitored articles raise OnReceiveComment and all others OnSupressComment. A handler
            // exception is printed and swallowed so the caller's receive path keeps running.
            var isBookmarked = provider != null && provider.IsMonitoring(articleKey);
            if (isBookmarked)
            {
                if (onReceiveComment != null)
                {
                    try
                    {
                        onReceiveComment(articleKey, comment);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("***** RECEIVED MESSAGE HANDLER THROWN AN EXCEPTION *****");
                        Console.WriteLine(e);
                    }
                }
            }
            else
            {
                if (onSupressComment != null)
                {
                    try
                    {
                        onSupressComment(articleKey, comment);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("***** SUPRESSED MESSAGE HANDLER THROWN AN EXCEPTION *****");
                        Console.WriteLine(e);
                    }
                }
            }
        }

        /// <summary>
        /// Falls back to the unchanged server time when the article is not known to the service.
        /// </summary>
        public DateTime GetCorrectedTime(ArticleKey articleKey, DateTime serverTime)
        {
            var article = service.FindArticle(articleKey);
            if (article != null) return (article.ConvertTimeFromServerToClient(serverTime));

            return (serverTime);
        }

        /// <summary>
        /// Adds counters or delegates to the subsystem, writing "down" when it was never prepared;
        /// any other subsystem type throws ArgumentException.
        /// </summary>
        public void ReportStatus(Dictionary<string, string> dict, SubsystemType type)
        {
            switch (type)
            {
                case SubsystemType.DataManager:
                    dict["mgr:queued"] = perf_queued.ToString();
                    dict["mgr:received(2ch)"] = perf_received_2ch.ToString();
                    dict["mgr:received(p2p)"] = perf_received_p2p.ToString();
                    break;
                case SubsystemType.Channel2:
                    if (provider == null)
                    {
                        dict["mgr:2ch"] = "down";
                    }
                    else
                    {
                        provider.ReportStatus(dict);
                    }
                    break;
                case SubsystemType.PeerToPeerNetwork:
                    if (p2pnet == null)
                    {
                        dict["mgr:p2p"] = "down";
                    }
                    else
                    {
                        p2pnet.ReportStatus(dict);
                    }
                    break;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Only the peer network is shut down here; the provider stays alive until Dispose.
        /// </summary>
        public void ShutdownAsync()
        {
            if (p2pnet != null) p2pnet.ShutdownAsync();
        }

        public void WaitForShutdown()
        {
            if (p2pnet != null) p2pnet.WaitForShutdown();
        }
    }
}

namespace Ixrodor
{
    partial class DataManager
    {
        /// <summary>
        /// Command names are case-insensitive, and registering an existing name replaces its
        /// handler.
        /// </summary>
        public void RegisterQueryHandler(string queryCommand, QueryHandler handler)
        {
            queryHandlers[queryCommand] = handler;
        }

        /// <summary>
        /// Global handlers live in a static dictionary shared by every DataManager and are
        /// consulted only when no instance handler matches.
        /// </summary>
        public static void RegisterGlobalQueryHandler(string queryCommand, QueryHandler handler)
        {
            globalQueryHandlers[queryCommand] = handler;
        }

        static readonly Dictionary<string, QueryHandler> globalQueryHandlers = new Dictionary<string, QueryHandler>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, QueryHandler> queryHandlers = new Dictionary<string, QueryHandler>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Millisecond precision with the UTC offset, used for both send and receive stamps.
        /// </summary>
        const string QueryDateTimeFormat = "yyyy/MM/dd HH:mm:ss.fff K";

        public delegate void CommentHandler(ArticleKey articleKey, Comment comment);
        public delegate string QueryHandler(DataManager manager, string queryId, string queryCommand, string[] args);
        public delegate void StatusHandler(DataManager manager, TimeSpan duration);

        /// <summary>
        /// PreparePeer must have run. Only sessions at or above Protocol.VersionToQuery are
        /// queried; with none, nothing is logged or sent.
        /// </summary>
        public void BroadcastQuery(string command, params string[] args)
        {
            Directory.CreateDirectory("Queries");

            var sessions = p2pnet.GetSessions().Where(session => session.ProtocolVersion >= Protocol.VersionToQuery).ToArray();
            if (sessions.Length == 0) return;
            // The id is a local timestamp, a dash, and the new GUID's 16 bytes as 32 hex digits,
            // so ids stay unique within a second.
            var queryId = string.Format("{0:yyyyMMdd-HHmmss}-{1}", Chronos.Now, BitConverter.ToString(Guid.NewGuid().ToByteArray()).Replace("-", ""));

            // The header line records time, board key, session count, command and the tab-joined
            // arguments; ANSWER lines are later appended to the same file.
            using (var tw = File.AppendText(Path.Combine("Queries", queryId + ".txt")))
            {
                tw.Write("{0}\t{1}\t{2}\t{3}\t", Chronos.Now.ToString(QueryDateTimeFormat), Board.Key, sessions.Length, command);
                tw.WriteLine(string.Join("\t", args));
            }

            // The wire form is id, command, then arguments, matching how the QUERY case reads
            // args[0], args[1] and the rest.
            var fargs = new[] { queryId, command }.Concat(args).ToArray();

            foreach (var session in sessions)
            {
                session.SendAsync("QUERY", fargs);
            }
        }
    }
}
