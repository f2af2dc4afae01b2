/*
 * Holds received comments back until each is at least the current delay past its post time, then
 * hands them out in post-time order. The data manager's receive and suppress events feed
 * ProcessComment, which measures the receive lag, lets OnEnqueue rewrite or drop the message, and
 * appends it under a lock to a shared list while signalling the wait handle. A background thread
 * launched by Start drains that list into a private sorted copy, raises OnSchedule for due items,
 * and sleeps until the next one is due or a signal arrives. The delay comes from a swappable
 * interval object, either fixed or tuned from measured lags.
 */
namespace Ixrodor {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    public delegate void DelayHandler(DataScheduler scheduler, TimeSpan delay);

    /// <summary>
    /// The handler may replace the message or set it to null to drop it; timeover is true when the
    /// lag exceeds the larger of the retrieve interval and the current delay.
    /// </summary>
    public delegate void MessageFilter(ref Message message, bool timeover);

    public delegate void MessageHandler(Message message);

    public class DataScheduler : DisposableImpl {
        private readonly DataManager manager;

        private readonly Thread threadPost;
        private OptimalInterval interval;

        public bool ScheduleAllComments;

        public event MessageFilter OnEnqueue;

        public event MessageHandler OnSchedule;

        public event DelayHandler OnUpdateDelayPrep;

        public event DelayHandler OnUpdateDelayDone;

        /// <summary>
        /// Auto-reset, so one Set wakes the posting thread once, whether for a new item or a
        /// changed interval mode.
        /// </summary>
        private readonly EventWaitHandle signalReceive = Chronos.CreateAutoResetEvent(false);

        /// <summary>
        /// Written from event threads and drained by the posting thread; every add and clear
        /// happens under a lock on the list itself.
        /// </summary>
        private readonly List<QueuedItem> queue = new List<QueuedItem>();

        public DataScheduler(DataManager manager) {
            this.manager = manager;
            this.manager.OnReceiveComment +=
                new DataManager.CommentHandler(this.manager_OnReceiveComment);
            this.manager.OnSupressComment +=
                new DataManager.CommentHandler(this.manager_OnSupressComment);
            // Answers the delay query as the current delay followed by M for a manual constant
            // delay or A for the dynamic mode, e.g. "00:00:15/A".
            this.manager.RegisterQueryHandler(
                NetworkQueries.ScheduleDelay,
                (m, a, p, q) =>
                    string.Format(
                        "{0}/{1}", this.CurrentDelay, this.ManualDelay ? "M" : "A")
                );

            // Created here but runs only after Start is called.
            this.threadPost = Chronos.CreateThread(this.DoPostComment);

            // Services that need no scheduling get a fixed 2-second delay, which also marks
            // ManualDelay true.
            if (false == this.manager.Service.NeedScheduling) {
                this.SetIntervalModeToConstant(TimeSpan.FromSeconds(2));
                return;
            }

            this.SetIntervalModeToDynamic();
        }

        protected override void DisposeImpl() {
            Utility.JoinSafely(this.threadPost, this.signalReceive, this.queue);
        }

        public bool ManualDelay { get; private set; }

        public TimeSpan CurrentDelay {
            get { return this.interval.Current; }
        }

        /// <summary>
        /// Upper bound on a plausible lag: the channel manager's duration when one exists,
        /// otherwise the service's maximum read interval.
        /// </summary>
        private TimeSpan RetrieveInterval {
            get {
                if (null != this.manager.ChannelManager) {
                    return this.manager.ChannelManager.Duration;
                }

                return this.manager.Service.MaximumReadInterval;
            }
        }

        private void FireUpdateDelayPrep() {
            if (null != this.OnUpdateDelayPrep) {
                this.OnUpdateDelayPrep(this, this.CurrentDelay);
            }
        }

        private void FireUpdateDelayDone() {
            if (null != this.OnUpdateDelayDone) {
                this.OnUpdateDelayDone(this, this.CurrentDelay);
            }
        }

        private void manager_OnReceiveComment(ArticleKey articleKey, Comment comment) {
            this.ProcessComment(articleKey, comment, true);
        }

        /// <summary>
        /// Suppressed comments are queued only when ScheduleAllComments is set, and they never feed
        /// the delay estimate.
        /// </summary>
        private void manager_OnSupressComment(ArticleKey articleKey, Comment comment) {
            if (!this.ScheduleAllComments) {
                return;
            }

            this.ProcessComment(articleKey, comment, false);
        }

        private void ProcessComment(
            ArticleKey articleKey, Comment comment, bool updateInterval) {
            var comm = this.manager.Service.ExtractCommectContents(articleKey, comment);

            if (null == comm.Time) {
                // strang comment. ignore
                return;
            }

            var localValue = this.manager.GetCorrectedTime(articleKey, comm.Time.Value);

            var now = Chronos.UtcNow;
            // Receive lag is now minus the corrected post time, both in UTC.
            var rcvdelay = now - localValue.ToUniversalTime();

            // status update 1(interval)
            if (updateInterval && !comment.Type.IsFirstRetrieve()) {
                // First-retrieve comments are kept out of the estimate; the interval object
                // decides whether a sample changes CurrentDelay.
                var updated = this.interval.Update(rcvdelay, this.RetrieveInterval);

                if (updated) {
                    this.FireUpdateDelayDone();
                }
            }

            if (!string.IsNullOrEmpty(comm.ArticleTitle)) {
                var article = this.manager.Service.FindArticle(articleKey);

                if (null != article) {
                    article.Title = comm.ArticleTitle;
                }
            }

            var message = new Message(articleKey, comm);

            var currentDelay = this.CurrentDelay.TotalSeconds;
            var ri = this.RetrieveInterval.TotalSeconds;
            // Example: retrieve interval 10 s, current delay 15 s, lag 16 s gives 16 > 15, so the
            // filter sees timeover true.
            var retrieveTimeOver = rcvdelay.TotalSeconds > Math.Max(ri, currentDelay);

            if (null != this.OnEnqueue) {
                this.OnEnqueue(ref message, retrieveTimeOver);

                if (null == message) {
                    return;
                }
            }

            lock (this.queue) {
                // Once disposed, new items are discarded instead of being added for a thread that
                // has stopped.
                if (this.Disposed) {
                    return;
                }

                // The item keeps the post time, so release happens at post time plus CurrentDelay
                // rather than at receive time plus delay.
                var item = new QueuedItem(message, localValue.ToUniversalTime());

                this.queue.Add(item);
                this.signalReceive.Set();
            }
        }

        public void SetIntervalModeToDynamic() {
            this.interval = new DynamicInterval();
            this.ManualDelay = false;
            // Wakes the posting thread so waiting items are re-timed against the new delay at
            // once.
            this.signalReceive.Set();
        }

        public void SetIntervalModeToConstant(TimeSpan interval) {
            // Negative intervals are rejected; zero is accepted and releases items as soon as they
            // arrive.
            if (interval.TotalMinutes < 0) {
                throw new ArgumentOutOfRangeException();
            }
            this.interval = new ConstantInterval(interval);
            this.ManualDelay = true;
            this.signalReceive.Set();
        }

        public void Start() {
            this.threadPost.Start();
        }

        private void DoPostComment() {
            // default priority
            Thread.CurrentThread.Name = "SCHED:DoPostComment";
            Thread.CurrentThread.IsBackground = true;

            var queueCopy = new List<QueuedItem>();

            while (!this.Disposed) {
                // Count is read without the lock as a cheap check; the copy and clear are done
                // together under the lock so no item is lost between them.
                if (this.queue.Count > 0) {
                    lock (this.queue) {
                        queueCopy.AddRange(this.queue);

                        this.queue.Clear();
                    }

                    // Sorts ascending by post time, so the head of the copy is always the next
                    // item to become due.
                    queueCopy.Sort();
                }

                while (queueCopy.Count > 0) {
                    var item = queueCopy[0];

                    // The first item not yet due stops the loop, since every later item has an
                    // equal or later time.
                    if (item.Time + this.CurrentDelay > Chronos.UtcNow) {
                        break;
                    }

                    queueCopy.RemoveAt(0);

                    if (null != this.OnSchedule) {
                        this.OnSchedule(item.Message);
                    }
                }

                if (queueCopy.Count == 0) {
                    // idle
                    this.signalReceive.WaitOne();
                } else {
                    // Time left until the head item is due; if the delay shrank meanwhile this can
                    // be zero or negative, and the loop runs again without waiting.
                    var d = queueCopy[0].Time + this.CurrentDelay - Chronos.UtcNow;

                    if (d > TimeSpan.Zero) {
                        //sometimes timespan overflows
                        if (d.TotalHours > 1) {
                            d = TimeSpan.FromHours(1);
                        }
                        this.signalReceive.WaitOne(d);
                    }
                }
            }
        }

        /// <summary>
        /// Ordered only by Time, so items with equal times may come out in any order after sorting.
        /// </summary>
        private struct QueuedItem : IComparable<QueuedItem> {
            public readonly Message Message;
            public readonly DateTime Time;

            public QueuedItem(Message msg, DateTime time) {
                this.Message = msg;
                this.Time = time;
            }

            public int CompareTo(QueuedItem other) {
                return this.Time.CompareTo(other.Time);
            }
        }
    }
}
