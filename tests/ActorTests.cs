/*
 * Exercises the Consumer, Producer, Maintainer and Actor base classes through small subclasses
 * that record what each hook receives, then checks the recorded order and outcome once the thread
 * has exited. Each wait is bounded by five seconds, so a hang fails the test instead of blocking
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Ixrodor.Tests
{
	public class ActorTests
	{
		static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

		class Sink : Consumer<string>
		{
			public readonly List<string> Done = new List<string>(), Missed = new List<string>(), Failed = new List<string>();
			public bool GoOn = true, Shut;
			/// <summary>
			/// For "skip", ProcessAsync returns false and the task is never queued.
			/// </summary>
			protected override bool FilterTask(string t) { return t != "skip"; }
			protected override void ProcessTask(string t) { if (t == "bad") throw new Exception(t); Done.Add(t); }
			protected override void ProcessMissedTask(string t) { Missed.Add(t); }
			protected override bool ProcessConsumerException(string t, Exception ex) { Failed.Add(t); return GoOn; }
			protected override void ShutdownProcessing() { Shut = true; }
		}

		[Fact]
		public void ConsumerProcessesTasksUntilShutdown()
		{
			var c = new Sink();
			c.Start();
			Assert.Null(c.WaitForEngage());
			Assert.True(c.ProcessAsync("a") && c.ProcessAsync("b"));
			c.ShutdownAsync();
			Assert.True(c.WaitForExit(Wait));
			Assert.Equal(new[] { "a", "b" }, c.Done);
			Assert.True(c.Shut && c.ShutdownConfirmed && c.ThreadFinished);
		}

		[Fact]
		public void ConsumerRefusalsAndFaults()
		{
			var c = new Sink();
			Assert.Throws<ArgumentNullException>(() => c.ProcessAsync(null));
			Assert.False(c.ProcessAsync("skip"));
			// Tasks queued before Start are processed once it runs. "bad" throws, and because GoOn
			// is true the consumer carries on to "a". A task offered after ShutdownAsync is
			// refused and goes to ProcessMissedTask, which gives the expected order bad, a, late.
			c.ProcessAsync("bad");
			c.ProcessAsync("a");
			c.Start();
			c.ShutdownAsync();
			Assert.False(c.ProcessAsync("late"));
			Assert.True(c.WaitForExit(Wait));
			Assert.Equal(new[] { "bad", "a", "late" }, c.Failed.Concat(c.Done).Concat(c.Missed));

			// With GoOn false, the first exception ends the consumer, so "a" is never processed
			// and shutdown is not confirmed.
			var d = new Sink { GoOn = false };
			d.Start();
			d.ProcessAsync("bad");
			d.ProcessAsync("a");
			Assert.True(d.WaitForExit(Wait));
			Assert.Empty(d.Done);
			Assert.False(d.ShutdownConfirmed);
		}

		class Source : Producer<string>
		{
			readonly Queue<object> feed;
			public readonly List<string> Got = new List<string>(), Faults = new List<string>();
			public bool GoOn = true, Finished;
			/// <summary>
			/// Each queued string is returned in turn, an Exception is thrown from RetrievePacket,
			/// and null ends the loop.
			/// </summary>
			public Source(params object[] packets) { feed = new Queue<object>(packets); }
			protected override string RetrievePacket() { var x = feed.Dequeue(); if (x is Exception) throw (Exception)x; return (string)x; }
			protected override void DispatchPacket(string p) { if (p == "bad") throw new Exception(p); Got.Add(p); }
			protected override bool ProcessProducerException(Exception ex) { Faults.Add("retrieve"); return GoOn; }
			protected override bool ProcessProducerException(string p, Exception ex) { Faults.Add(p); return GoOn; }
			protected override void RequestShutdown() { }
			protected override void FinishProcessing() { Finished = true; }
		}

		static Source Run(Source p)
		{
			p.Start();
			Assert.True(p.WaitForExit(Wait));
			Assert.True(p.Finished);
			return p;
		}

		[Fact]
		public void ProducerDispatchesUntilNull()
		{
			Assert.Equal(new[] { "a", "b" }, Run(new Source("a", "b", null)).Got);
		}

		[Fact]
		public void ProducerExceptionHooks()
		{
			// The retrieval exception goes to the hook without a packet and the dispatch failure
			// to the one with it; both carry on because GoOn is true.
			var p = Run(new Source(new Exception(), "bad", "a", null));
			Assert.Equal(new[] { "retrieve", "bad" }, p.Faults);
			Assert.Equal(new[] { "a" }, p.Got);
			Assert.Empty(Run(new Source(new Exception(), "a", null) { GoOn = false }).Got);
			Assert.Empty(Run(new Source("bad", "a", null) { GoOn = false }).Got);
		}

		class Keeper : Maintainer
		{
			public int Runs;
			public bool Fail;
			protected override TimeSpan? Maintain()
			{
				if (Fail) throw new Exception();
				// ++Runs gives waits of 20 ms for runs 1 to 9 and an hour from run 10, so Runs
				// stays at 10 until RequestMaintaining forces run 11.
				return TimeSpan.FromMilliseconds(++Runs < 10 ? 20 : 3600000);
			}
			protected override bool ProcessMaintainerException(Exception ex) { return false; }
		}

		[Fact]
		public void MaintainerIntervalAndRequest()
		{
			var m = new Keeper();
			m.Start();
			m.RequestMaintaining();
			Assert.True(UtilityTests.Until(() => m.Runs == 10));
			m.RequestMaintaining();
			Assert.True(UtilityTests.Until(() => m.Runs == 11));
			m.ShutdownAsync();
			Assert.True(m.WaitForExit(Wait) && m.ShutdownConfirmed);

			var f = new Keeper { Fail = true };
			f.Start();
			f.RequestMaintaining();
			// An exception hook that returns false ends the maintainer without confirming
			// shutdown.
			Assert.True(f.WaitForExit(Wait) && !f.ShutdownConfirmed);
		}

		class Bare : Actor
		{
			public Exception OnBegin, Seen;
			public bool Begins = true, Finished;
			protected override bool BeginProcessing() { if (OnBegin != null) throw OnBegin; return Begins; }
			protected override void Engage() { throw new TimeoutException(); }
			protected override void ProcessException(Exception ex) { Seen = ex; }
			protected override void FinishProcessing() { Finished = true; }
			protected override void RequestShutdown() { }
		}

		[Fact]
		public void ActorHooks()
		{
			var a = new Bare();
			a.Start();
			// An exception from Engage is not returned by WaitForEngage; it reaches
			// ProcessException, and FinishProcessing still runs.
			Assert.Null(a.WaitForEngage());
			a.WaitForExit();
			Assert.True(a.Seen is TimeoutException && a.Finished);

			var b = new Bare { OnBegin = new InvalidOperationException() };
			b.Start();
			// An exception from BeginProcessing is returned by WaitForEngage. Neither that
			// exception nor a false result from BeginProcessing leads to FinishProcessing.
			Assert.Same(b.OnBegin, b.WaitForEngage());
			var c = new Bare { Begins = false };
			c.Start();
			Assert.True(b.WaitForExit(Wait) && c.WaitForExit(Wait));
			Assert.False(b.Finished || c.Finished);
		}
	}
}
