/*
 * Checks that DataScheduler hands over fetched comments in time order after a delay. The
 * constructor wires one DataManager in single-article mode to a scheduler whose OnSchedule handler
 * records each message with the UTC time it arrived. Run starts the scheduler before the fetch and
 * polls up to 400 × 20 ms (8 s) for n messages. Dispose stops the scheduler before the data
 * manager it reads from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
    // DataScheduler hands the comments DataManager fetches to OnSchedule, after the current delay.
    public class DataSchedulerTests : IDisposable
    {
        readonly MemoryService svc = new MemoryService { ReadInterval = TimeSpan.FromMilliseconds(150) };
        readonly ArticleKey A;
        readonly DataManager dm;
        readonly DataScheduler sched;
        /// <summary>
        /// Filled on the scheduler's thread and read by the test, hence the lock on every access.
        /// </summary>
        readonly List<Tuple<Message, DateTime>> got = new List<Tuple<Message, DateTime>>();

        public DataSchedulerTests()
        {
            var board = svc.AddBoard("live");
            A = svc.AddArticle(board, "a", "Live").Key;
            dm = new DataManager(board);
            dm.PrepareFetchForArticle(A);
            sched = new DataScheduler(dm);
            sched.OnSchedule += m => { lock (got) got.Add(Tuple.Create(m, DateTime.UtcNow)); };
        }

        public void Dispose()
        {
            sched.Dispose();
            dm.Dispose();
        }

        // starts both; waits for n messages: (message, time handed)
        Tuple<Message, DateTime>[] Run(int n)
        {
            sched.Start();
            dm.StartFetch(svc.GetArticle(MemoryService.DescOf(A)));
            for (var i = 0; i < 400 && got.Count < n; i++) Thread.Sleep(20);
            lock (got) return got.ToArray();
        }

        static string[] Bodies(IEnumerable<Tuple<Message, DateTime>> list)
        {
            return list.Select(g => g.Item1.Body[0]).ToArray();
        }

        [Fact]
        public void Constant_HandsMessagesInTimeOrderAfterTheDelay()
        {
            svc.ServerClockOffset = TimeSpan.FromHours(1);
            var now = DateTime.UtcNow + svc.ServerClockOffset;
            // The comments are timed on the server clock, an hour ahead, and "later" is added
            // first. Delivery must still follow comment time, not arrival order.
            svc.AddComment(A, "later", now);
            svc.AddComment(A, "earlier", now.AddMilliseconds(-200));
            // A fixed 300 ms delay, which the per-message bound checks from below.
            sched.SetIntervalModeToConstant(TimeSpan.FromMilliseconds(300));
            var list = Run(2);
            Assert.Equal(new[] { "earlier", "later" }, Bodies(list));
            foreach (var g in list)
            {
                Assert.Equal(A, g.Item1.ArticleKey);
                // held for the delay, counted from the comment's time corrected to the local clock
                Assert.InRange((g.Item2 - (g.Item1.Time.Value - svc.ServerClockOffset)).TotalSeconds, 0.3, 3);
            }
        }

        [Fact]
        public void Dynamic_DelayAdaptsToTheDelaysSeen()
        {
            // The default delay before any adapting is 15 s.
            Assert.Equal(TimeSpan.FromSeconds(15), sched.CurrentDelay);
            dm.ChannelManager.Duration = TimeSpan.FromSeconds(10);
            for (var i = 0; i < 11; i++) svc.AddComment(A, "c" + i);
            // it samples the delays for 20 s before it adapts: let that period start 21 s ago
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Reaches the private field "interval" and its "lasttime" by reflection, so renaming
            // either makes GetField return null and the test fail.
            var interval = typeof(DataScheduler).GetField("interval", flags).GetValue(sched);
            interval.GetType().GetField("lasttime", flags).SetValue(interval, DateTime.UtcNow.AddSeconds(-21));
            var list = Run(11);
            Assert.Equal(11, list.Length);
            // The comments are stamped when added, so the delays sampled are short and the delay
            // is expected to drop from 15 s into 1–5 s. The last message confirms it.
            Assert.InRange(sched.CurrentDelay.TotalSeconds, 1, 5);
            Assert.InRange((list[10].Item2 - list[10].Item1.Time.Value).TotalSeconds, 1, 6);
        }

        [Fact]
        public void LocalTimesAheadOfUtc_AreHeldOnlyForTheDelay()
        {
            // Sets TZ to a zone ahead of UTC and clears the cache so local-time conversion picks
            // it up. The finally block restores both for other tests.
            var tz = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                svc.AddComment(A, "local");
                sched.SetIntervalModeToConstant(TimeSpan.FromMilliseconds(100));
                // The comment must arrive within Run's 8 s wait, not be held back by the zone's
                // offset of hours.
                Assert.Equal(new[] { "local" }, Bodies(Run(1)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void OnEnqueue_MayDropAMessage()
        {
            var now = DateTime.UtcNow;
            svc.AddComment(A, "a", now.AddMilliseconds(-300));
            svc.AddComment(A, "spam", now.AddMilliseconds(-200));
            svc.AddComment(A, "b", now.AddMilliseconds(-100));
            sched.SetIntervalModeToConstant(TimeSpan.FromMilliseconds(100));
            // The handler receives the message by ref, and setting it to null drops it, so only a
            // and b are handed on, still in time order.
            sched.OnEnqueue += (ref Message m, bool timeover) => { if (m.Body[0] == "spam") m = null; };
            Assert.Equal(new[] { "a", "b" }, Bodies(Run(2)));
        }
    }
}
