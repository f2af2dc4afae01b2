/*
 * Runs HTTP downloads on background threads, grouped by host, with at most four worker threads per
 * host draining that host's queue. DownloadDataAsync finds or creates the host's Downloader and
 * enqueues a task. Each worker dequeues tasks, asks the caller's preprocess handler whether to go
 * ahead, reads the whole body into memory and reports data or error through the completion
 * handler. Failures that look like outages put the host into a shared table, and new requests to
 * it are refused until ResetServerDownStatus clears that table. Cancellation only flags tasks
 * still waiting in a queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Linq;

namespace Ixrodor
{
    public static class DownloadManager
    {
        /// <summary>
        /// Keys are host names compared case-insensitively, so "Example.com" and "example.com"
        /// share one Downloader and one queue. Entries are added but never removed.
        /// </summary>
        private static readonly Dictionary<string, Downloader> dict = new Dictionary<string, Downloader>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Maps each host judged down to the UTC time it was first marked. All Downloader instances
        /// share it, and every access locks on this dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, DateTime> down = new Dictionary<string, DateTime>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Counts tasks that have been queued but not yet dequeued, across all hosts. It is changed
        /// only through Interlocked and is read only for log lines.
        /// </summary>
        private static int taskCount = 0;

        /// <summary>
        /// Called once per task that reaches the network. On success it gets data and a null ex. If
        /// reading the body fails it gets the response and ex. If the request itself fails,
        /// response and data are both null.
        /// </summary>
        public delegate void DownloadCompleteHandler(Uri url, object userInfo, HttpWebResponse response, byte[] data, Exception ex);
        /// <summary>
        /// Returning false skips the request. serverDown tells the handler whether the host was
        /// already in the down table when the task started.
        /// </summary>
        public delegate bool DownloadPreprocessHandler(Uri url, object userInfo, bool serverDown);

        /// <summary>
        /// Returns false without queuing when the host is already marked down. Otherwise it returns
        /// the result of Enqueue, which repeats that check.
        /// </summary>
        public static bool DownloadDataAsync(Uri url, object owner, DownloadPreprocessHandler preprocessHandler, DownloadCompleteHandler postprocessHandler, object userInfo)
        {
            lock (down)
            {
                if (down.ContainsKey(url.Host))
                    return false;
            }

            Downloader downloader;
            // Find-or-create runs under one lock, so two threads asking for the same new host
            // cannot create two Downloaders and split its queue.
            lock (dict)
            {
                if (!dict.TryGetValue(url.Host, out downloader))
                {
                    downloader = new Downloader(url.Host);
                    dict[url.Host] = downloader;
                }
            }
            // Runs outside the dict lock; the Downloader's own lock guards its queue.
            return downloader.Enqueue(url, owner, preprocessHandler, postprocessHandler, userInfo);
        }

        public static void CancelAsync(object owner)
        {
            Downloader[] downloaders;
            lock (dict)
            {
                // Takes a snapshot under the lock, so the per-downloader calls below do not hold
                // the dict lock while they wait on each Downloader's lock.
                downloaders = dict.Values.ToArray();
            }

            foreach (var downloader in downloaders)
                downloader.CancelAsync(owner);
        }

        /// <summary>
        /// Removes every host from the down table, so queued and new requests to those hosts are
        /// fetched again.
        /// </summary>
        public static void ResetServerDownStatus()
        {
            lock (down)
            {
                down.Clear();
            }
        }

        /// <summary>
        /// Holds one host's queue and its worker threads. Both are guarded by lock(this), which
        /// Enqueue, CancelAsync and the workers all take.
        /// </summary>
        private class Downloader
        {
            private readonly string host;
            private readonly Queue<DownloadTask> queue = new Queue<DownloadTask>();
            private readonly List<Thread> threads = new List<Thread>();

            public Downloader(string host)
            {
                this.host = host;
            }

            private class DownloadTask
            {
                public Uri Url;
                public object Owner;
                public object UserInfo;
                public bool CancelPending;
                public DownloadPreprocessHandler PreprocessHandler;
                public DownloadCompleteHandler PostprocessHandler;
            }

            public bool Enqueue(Uri url, object owner, DownloadPreprocessHandler preprocessHandler, DownloadCompleteHandler postprocessHandler, object userInfo)
            {
                lock (down)
                {
                    // Checked again because a worker may have marked the host down after
                    // DownloadDataAsync made its own check.
                    if (down.ContainsKey(url.Host))
                        return false;
                }

                var task = new DownloadTask
                {
                    Url = url,
                    Owner = owner,
                    UserInfo = userInfo,
                    PreprocessHandler = preprocessHandler,
                    PostprocessHandler = postprocessHandler,
                };
                lock (this)
                {
                    Interlocked.Increment(ref taskCount);
                    queue.Enqueue(task);
                    // Adding the task and counting the threads happen under the same lock that a
                    // worker holds when it finds the queue empty and removes itself. A new task is
                    // therefore either dequeued by a live worker or starts a new one. A fifth task
                    // added while four workers run simply waits in the queue.
                    if (threads.Count < 4)
                    {
                        var th = new Thread(new ThreadStart(DoDownload));
                        threads.Add(th);
                        th.Start();
                    }
                }
                return true;
            }

            /// <summary>
            /// Owners are compared by reference. Only tasks still in the queue are flagged, so a
            /// task a worker is already processing runs to the end.
            /// </summary>
            public void CancelAsync(object owner)
            {
                lock (this)
                {
                    foreach (var task in queue)
                    {
                        if (task.Owner == owner)
                            task.CancelPending = true;
                    }
                }
            }

            /// <summary>
            /// Each worker names itself, runs as a background thread at below-normal priority, and
            /// loops until it finds the queue empty.
            /// </summary>
            private void DoDownload()
            {
                var th = Thread.CurrentThread;
                th.Name = "Downloader:" + host;
                th.IsBackground = true;
                th.Priority = ThreadPriority.BelowNormal;

                for (; ; )
                {
                    DownloadTask task;
                    lock (this)
                    {
                        if (queue.Count == 0)
                        {
                            // Removal happens inside the lock that Enqueue uses, so the thread
                            // count never counts a worker that has already decided to exit.
                            threads.Remove(th);
                            if (threads.Count == 0)
                                Console.WriteLine("   FIN: {0} ({1})", host, taskCount);
                            break;
                        }

                        task = queue.Dequeue();
                        Interlocked.Decrement(ref taskCount);
                    }

                    // A cancelled task is dropped, and neither handler is called for it.
                    if (task.CancelPending)
                        continue;

                    ProcessDownload(task);
                }
            }

            private void ProcessDownload(DownloadTask arg)
            {
                var serverDown = false;
                lock (down)
                {
                    serverDown = down.ContainsKey(arg.Url.Host);
                }

                // If the preprocess handler throws, the task is dropped without calling the
                // completion handler.
                try
                {
                    if (!arg.PreprocessHandler(arg.Url, arg.UserInfo, serverDown))
                    {
                        Thread.Sleep(30);
                        return;
                    }
                }
                catch { return; }

                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.CreateDefault(arg.Url);
                    // Timeout limits the wait for GetResponse to 30 s. ReadWriteTimeout limits
                    // each stream read to 20 s.
                    request.Timeout = 30 * 1000;
                    request.ReadWriteTimeout = 20 * 1000;
                    // The Referer header is sent only to hosts whose name ends with that suffix.
                    if (arg.Url.Host.EndsWith(".pixiv.net"))
                        request.Referer = "http://www.pixiv.net/member_illust.php";
                    request.UserAgent = "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 5.1; Trident/4.0; .NET CLR 3.0.04506.648)";
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        try
                        {
                            using (var ms = new MemoryStream())
                            {
                                // Copies 4000-byte chunks until Read returns 0, so the handler
                                // receives the complete body as one array.
                                var buf = new byte[4000];
                                using (Stream st = response.GetResponseStream())
                                {
                                    for (; ; )
                                    {
                                        var count = st.Read(buf, 0, buf.Length);
                                        if (count == 0)
                                            break;
                                        ms.Write(buf, 0, count);
                                    }
                                }

                                // Exceptions thrown by the handler are swallowed here, so they are
                                // not reported back to it as a read error.
                                try
                                {
                                    arg.PostprocessHandler(arg.Url, arg.UserInfo, response, ms.ToArray(), null);
                                    if (response.IsFromCache)
                                        Thread.Sleep(50);
                                }
                                catch { }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure while reading the body can also mark the host down.
                            serverDown |= IsServerDownException(ex);

                            try
                            {
                                arg.PostprocessHandler(arg.Url, arg.UserInfo, response, null, ex);
                            }
                            catch { }
                        }
                        finally
                        {
                            try { response.Close(); }
                            catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures from creating or sending the request end up here. A non-success
                    // HTTP status also arrives here when GetResponse throws it as a WebException.
                    serverDown |= IsServerDownException(ex);

                    try
                    {
                        arg.PostprocessHandler(arg.Url, arg.UserInfo, null, null, ex);
                    }
                    catch { }
                }
                finally
                {
                    // This runs in finally, so both failure paths are covered. If the host was
                    // already in the table at the start, the ContainsKey check keeps the first
                    // detection time.
                    if (serverDown)
                    {
                        lock (down)
                        {
                            if (!down.ContainsKey(arg.Url.Host))
                            {
                                down[arg.Url.Host] = DateTime.UtcNow;
                                Console.WriteLine("   DOWN: {0} ({1})", arg.Url.Host, taskCount);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Decides which errors mark a host down. Name-resolution, connect, trust and
            /// proxy-name failures do. Timeouts, closed connections and 502 do not. Any other 5xx
            /// status does: 503 gives 503/100 == 5, so true, while 404 gives 4, so false.
            /// </summary>
            private static bool IsServerDownException(Exception ex)
            {
                if (ex is WebException)
                {
                    WebException wex = (WebException)ex;
                    switch (wex.Status)
                    {
                        // 接続切断（何度か再試行して来たが、
                        // 殆どマシントラブル等が原因でサーバがダウンしているとは思えないので
                        // ダウンの判定には使用しない
                        case WebExceptionStatus.ConnectionClosed:
                            break;

                        case WebExceptionStatus.NameResolutionFailure:
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.TrustFailure:
                        case WebExceptionStatus.ProxyNameResolutionFailure:
                            return true;

                        case WebExceptionStatus.Timeout:
                            return false;

                        case WebExceptionStatus.ProtocolError:
                            if (wex.Response is HttpWebResponse)
                            {
                                var status = ((HttpWebResponse)wex.Response).StatusCode;
                                switch (status)
                                {
                                    // Concentratoで6回再試行してもどうにもならない例がある
                                    case HttpStatusCode.BadGateway: // HTTP 502
                                        return false;
                                }

                                if ((int)status / 100 == 5)
                                    return true;
                            }
                            break;
                    }
                }
                return false;
            }
        }
    }
}
