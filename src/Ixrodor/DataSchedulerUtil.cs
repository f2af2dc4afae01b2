/*
 * Supplies the delay strategies behind the scheduler's interval object, plus a key pairing an
 * article with a comment. Each strategy exposes Current and Update(delay, worstInterval), where
 * Update returns true when Current has been recomputed. ConstantInterval never changes,
 * MaxDelayInterval reports the peak lag of the previous 30-second window, and DynamicInterval
 * batches lags into a weighted average clamped to 1–20 seconds. The mutable strategies lock the
 * instance in both Current and Update, since Current is read by the posting thread while Update
 * runs on the receive path.
 */
namespace Ixrodor {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Equality uses the == operators of ArticleKey and Comment; the hash XORs the key's hash with
    /// the comment number.
    /// </summary>
    internal struct CommentCache {
        public readonly ArticleKey ArticleKey;
        public readonly Comment Comment;

        public CommentCache(ArticleKey key, Comment comment) {
            this.ArticleKey = key;
            this.Comment = comment;
        }

        public override bool Equals(object obj) {
            var that = (CommentCache)obj;
            return this.ArticleKey == that.ArticleKey && this.Comment == that.Comment;
        }

        public override int GetHashCode() {
            return this.ArticleKey.GetHashCode() ^ this.Comment.Number;
        }
    }

    internal class ConstantInterval : OptimalInterval {
        private readonly TimeSpan interval;

        public ConstantInterval(TimeSpan interval) {
            this.interval = interval;
        }

        public override TimeSpan Current {
            get { return this.interval; }
        }

        /// <summary>
        /// Always false, so a constant delay never triggers the delay-updated event.
        /// </summary>
        public override bool Update(TimeSpan delay, TimeSpan worstInterval) {
            return false;
        }
    }

    internal class MaxDelayInterval : OptimalInterval {
        /// <summary>
        /// 二つ以上であるべき</summary>
        private const int LOG_LENGTH = 3;

        private static readonly TimeSpan LOG_DURATION = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Slot 0 holds the peak lag of the running window, slot 1 the peak of the last completed
        /// window.
        /// </summary>
        private readonly TimeSpan[] maxdelay = new TimeSpan[LOG_LENGTH];

        /// <summary>
        /// 時刻計測開始時刻</summary>
        private DateTime starttime = Chronos.UtcNow;

        private TimeSpan currentdelay = TimeSpan.Zero;

        public MaxDelayInterval() {
        }

        public override TimeSpan Current {
            get {
                TimeSpan current;

                lock (this) {
                    current = this.currentdelay;
                }

                return current;
            }
        }

        public override bool Update(TimeSpan delay, TimeSpan worstInterval) {
            var now = Chronos.UtcNow;

            var statusupdated = false;

            lock (this) {
                // Shifts once per elapsed 30-second window, so after a long silence several shifts
                // leave zeros behind. Example: peaks 3 s and 5 s in the first window, then an
                // update at 31 s shifts, Current becomes 5 s, and the new lag starts slot 0.
                while (now - this.starttime > LOG_DURATION) {
                    for (var i = this.maxdelay.Length - 1; i >= 1; i--) {
                        this.maxdelay[i] = this.maxdelay[i - 1];
                    }

                    this.maxdelay[0] = TimeSpan.Zero;

                    this.starttime += LOG_DURATION;

                    statusupdated = true;
                }

                if (statusupdated) {
                    // Current always trails by one full window, and index 1 must exist for this
                    // read.
                    this.currentdelay = this.maxdelay[1];
                }

                if (this.maxdelay[0] < delay) {
                    this.maxdelay[0] = delay;
                }
            }

            return statusupdated;
        }
    }

    internal class DynamicInterval : OptimalInterval {
        private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan MinDelay = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan SamplingTime = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Starts at 15 s until enough samples arrive for the first recomputation.
        /// </summary>
        private TimeSpan currentdelay = TimeSpan.FromSeconds(15);

        private DateTime lasttime = Chronos.UtcNow;

        private List<double> delaylist = new List<double>();

        private readonly double[] maxdelaylog = new double[4];

        public DynamicInterval() {
            // Seeds the history so the first weighted average blends with 8 s instead of relying
            // on one batch.
            this.maxdelaylog[0] = 8;
        }

        public override TimeSpan Current {
            get {
                TimeSpan current;

                lock (this) {
                    current = this.currentdelay;
                }

                return current;
            }
        }

        /// <param name="delay">数字が実際より大きく出てしまうことがある</param>
        /// <param name="worstInterval"></param>
        /// <returns></returns>
        public override bool Update(TimeSpan delay, TimeSpan worstInterval) {
            if (delay > worstInterval) {
                // 異常値なので無視
                return false;
            }

            var now = Chronos.UtcNow;

            var switched = false;

            lock (this) {
                // Lags more than twice the current delay are also dropped, e.g. with a 15 s delay
                // anything above 30 s is ignored.
                if (delay.TotalSeconds > this.currentdelay.TotalSeconds * 2) {
                    return false;
                }

                // The sample that triggers a switch goes into the fresh batch, because the list is
                // cleared before it is added.
                if (this.ReadyToSwitch(now, worstInterval)) {
                    this.SwitchSample(now, delay);
                    this.UpdateInterval();
                    switched = true;
                }

                this.delaylist.Add(delay.TotalSeconds);
            }

            return switched;
        }

        /// <summary>
        /// Needs at least 10 samples and 20 seconds since the last switch.
        /// </summary>
        private bool ReadyToSwitch(DateTime now, TimeSpan worstInterval) {
            if (this.delaylist.Count < 10) {
                return false;
            }

            if (now - this.lasttime < SamplingTime) {
                return false;
            }

            return true;
        }

        private void SwitchSample(DateTime now, TimeSpan delay) {
            var delays = this.delaylist.ToArray();

            Array.Sort(delays);

            // 0.0-100.0
            var percentile = 80;
            // 1.0-100.0
            var sampleCount = 1 + (delays.Length * percentile) / 100;

            var delta = delays.Take(sampleCount).Average() * 2;
            delta /= percentile / 100.0;

            // Shifts the log one slot toward the end, dropping the oldest entry, so slot 0 is
            // always the newest.
            Array.Copy(
                this.maxdelaylog, 0, this.maxdelaylog, 1, this.maxdelaylog.Length - 1);


            this.maxdelaylog[0] = delta;
            this.lasttime = now;
            this.delaylist.Clear();
        }

        private void UpdateInterval() {
            // Non-positive entries are skipped and each kept entry is capped at 30 seconds.
            var history =
                (from v in this.maxdelaylog where 0 < v select Math.Min(v, 30)).ToArray();

            double weightedAverage = 0;

            {
                var weight = 1;

                // Reversing gives the oldest weight 1 and the newest the highest weight. Example:
                // log [5, 8, 0, 0] yields history [5, 8]; 8*1 + 5*2 = 18, divided by 3 is 6 s.
                foreach (var record in history.Reverse()) {
                    weightedAverage += record * weight;
                    weight++;
                }
                // The divisor is the sum of the weights 1..n, computed in integer arithmetic.
                weightedAverage /= (history.Length * (history.Length + 1)) / 2;
            }

            var finalvalue = TimeSpan.FromSeconds(weightedAverage);

            if (finalvalue < MinDelay) {
                finalvalue = MinDelay;
            } else if (finalvalue > MaxDelay) {
                finalvalue = MaxDelay;
            }

            this.currentdelay = finalvalue;
        }
    }
}
