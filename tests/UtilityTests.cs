/*
 * Checks the shared helpers. These are the time-ordered CacheList with its background cleaner,
 * base32hex decoding, framework detection from the registry, locked collection helpers, stream and
 * string helpers, date serialization, property-change events, and the Chronos wait handles and
 * threads. Tests that write registry keys rely on Dispose, which xUnit calls after each test, to
 * delete the two trees.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using static Ixrodor.FrameworkVersion;
using Xunit;

namespace Ixrodor.Tests
{
	public class UtilityTests : IDisposable
	{
		/// <summary>
		/// Polls every 10 ms for up to five seconds, then checks once more, so a condition met
		/// right at the deadline still passes.
		/// </summary>
		internal static bool Until(Func<bool> done)
		{
			var end = DateTime.UtcNow.AddSeconds(5);
			while (!done() && DateTime.UtcNow < end) Thread.Sleep(10);
			return done();
		}

		/// <summary>
		/// Counts DisposeImpl runs. Delay keeps the disposer busy, and Fail makes it throw.
		/// </summary>
		class Res : DisposableImpl
		{
			public int Count, Delay;
			public bool Fail;
			protected override void DisposeImpl() { Count++; Thread.Sleep(Delay); if (Fail) throw new Exception(); }
		}

		static string J<T>(IEnumerable<T> items) { return string.Join(" ", items); }

		[Fact]
		public void CacheListSearchMakesRecent()
		{
			using (var c = new CacheList<string>(TimeSpan.FromDays(1), "t"))
			{
				c.Add("a");
				c.Add("b");
				Assert.True(c.Search("a"));
				Assert.Equal("a b", J(c.ToArray()));
			}
		}

		[Fact]
		public void CacheListAddRefreshTake()
		{
			// Entries are ordered by timestamp, not arrival: z, added last with the oldest time,
			// sits at the end. Add is true only for a new item. For an existing one, passing false
			// or an equal time leaves it in place, while a newer time moves it to the front.
			var t = DateTime.UtcNow;
			using (var c = new CacheList<string>(TimeSpan.FromDays(1), "t"))
			{
				c.Add("a", t); c.Add("c", t.AddSeconds(2));
				Assert.True(c.Add("b", t.AddSeconds(1)));
				Assert.True(c.Add("z", t.AddSeconds(-1)));
				Assert.False(c.Add("a", t.AddSeconds(3), false));
				Assert.False(c.Add("a", t));
				Assert.Equal("c b a z", J(c.ToArray()));
				Assert.False(c.Add("a", t.AddSeconds(3)));
				Assert.Equal("a c b z", J(c.ToArray()));
				// ToArray(n) takes the n newest; a negative count gives nothing, and a count past
				// the end gives all.
				Assert.Equal("a c||a c b z", string.Join("|", J(c.ToArray(2)), J(c.ToArray(-1)), J(c.ToArray(9))));
				string hit;
				// PopLatest removes the newest match, skipping a here. c is then gone, so the next
				// call fails and leaves the out value null.
				Assert.True(c.PopLatest(s => s != "a", out hit));
				Assert.Equal("c", hit);
				Assert.False(c.PopLatest(s => s == "c", out hit));
				Assert.Null(hit);
				c.Remove("b");
				Assert.False(c.Search("b"));
				Assert.Equal("a z", J(c.ToArray()));
				Assert.True(c.Add("b"));
			}
		}

		[Fact]
		public void CacheListDisposesValues()
		{
			Res a = new Res(), b = new Res();
			var c = new CacheList<Res>(TimeSpan.FromDays(1), "t");
			c.Add(a);
			c.Clear();
			// Clear and Dispose dispose the values they drop, and a disposed list refuses new
			// items.
			Assert.True(a.Count == 1 && c.Count == 0);
			c.Add(b);
			c.Dispose();
			Assert.Equal(1, b.Count);
			Assert.False(c.Add(new Res()));
		}

		[Fact]
		public void CacheListCleaner()
		{
			var now = DateTime.UtcNow;
			Res old = new Res(), mid = new Res();
			using (var c = new CacheList<Res>(TimeSpan.FromMilliseconds(300), 1, "t"))
			{
				// The cleaner must drop and dispose the older entry and keep mid, and the 50 ms
				// pause checks that it stops there.
				c.Add(old, now.AddHours(-2));
				c.Add(mid, now.AddHours(-1));
				Assert.True(Until(() => c.Count <= 1));
				Thread.Sleep(50);
				Assert.Equal(new[] { mid }, c.ToArray());
				Assert.Equal(1, old.Count);
			}
			using (var c = new CacheList<Res>(TimeSpan.FromMilliseconds(500), "t"))
			{
				// The entry survives the first 100 ms and is removed by the cleaner later.
				c.Add(old);
				Thread.Sleep(100);
				Assert.Equal(1, c.Count);
				Assert.True(Until(() => c.Count == 0));
				c.Add(new Res { Delay = 100 });
				c.Clear(); // the cleaner, woken by Add, waits for Clear and must find the list empty
				c.Add(old);
				Assert.True(Until(() => c.Count == 0));
			}
			using (var c = new CacheList<string>(3, "t"))
			{
				// Four entries, a to d, one second apart: the oldest, a, must go, leaving the
				// three newest, newest first.
				for (int i = 0; i < 4; i++) c.Add("abcd".Substring(i, 1), now.AddSeconds(i));
				Assert.True(Until(() => c.Count <= 3));
				Thread.Sleep(50);
				Assert.Equal("d c b", J(c.ToArray()));
			}
		}

		[Fact]
		public void Base32DecodesNgFileMd5()
		{
			// Checks the decoder against a digest computed here from known input.
			var md5 = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("abc"));
			Assert.Equal(md5, Base32.FromBase32HexString("GC005CI7IUJ0BBRIV9VGIGVFI3"));
		}

		[Fact]
		public void Base32DigitsAndBadChars()
		{
			const string A = "0123456789ABCDEFGHIJKLMNOPQRSTUV";
			// A digit followed by 0, in either case, decodes to a first byte equal to the digit,
			// so the first character supplies the low five bits. Two 31s fill the byte, and =
			// padding is accepted.
			for (int i = 0; i < 32; i++)
			{
				Assert.Equal(i, Base32.FromBase32HexString(A[i] + "0")[0]);
				Assert.Equal(i, Base32.FromBase32HexString(char.ToLower(A[i]) + "0")[0]);
			}
			Assert.Equal(new byte[] { 0xFF }, Base32.FromBase32HexString("vV=="));
			// Each bad character lies just outside a valid range: before 0, after 9, before A and
			// after V, then the same for lower case.
			foreach (var bad in new[] { "/0", ":0", "@0", "W0", "`0", "w0" })
				Assert.Throws<FormatException>(() => Base32.FromBase32HexString(bad));
		}

		const string Ndp = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\";

		/// <summary>
		/// Writes name and value pairs under HKEY_LOCAL_MACHINE, creating the key if needed, so the
		/// tests need rights to write there.
		/// </summary>
		static void Reg(string key, params object[] values)
		{
			using (var k = Registry.LocalMachine.CreateSubKey(Ndp + key))
				for (int i = 0; i < values.Length; i += 2) k.SetValue((string)values[i], values[i + 1]);
		}

		public void Dispose()
		{
			// Passing false makes a missing tree no error, so tests that wrote nothing clean up
			// too.
			Registry.LocalMachine.DeleteSubKeyTree(Ndp + "v3.5", false);
			Registry.LocalMachine.DeleteSubKeyTree(Ndp + "v4", false);
		}

		[Fact]
		public void FrameworkVersionReadsServicePack()
		{
			Reg("v3.5", "Install", 1, "SP", 1);
			Assert.True(V35SP1Installed);
		}

		[Fact]
		public void FrameworkVersionBranches()
		{
			// Starts with no keys. v3.5 without SP counts as V35ORGInstalled but is not compatible
			// for SP1, and the full v4 at 4.0.30319.0 also makes the client compatible.
			Assert.False(V35Available || V40AnyAvailable);
			Assert.Null(V40FVersion);
			Reg("v3.5", "Install", 1);
			Reg(@"v4\Full", "Install", 1, "Version", "4.0.30319.0");
			Assert.True(V35ORGInstalled);
			Assert.False(IsCompatibleForV35SP1 || V40CAvailable);
			Assert.True(V40FORGInstalled && IsCompatibleForV40CORG);
			// SP 2 makes v3.5 compatible for SP1 without V35SP1Installed. With Full off, Client
			// then counts as V40CORGInstalled until its version is raised, after which it stays
			// compatible.
			Reg("v3.5", "SP", 2);
			Reg(@"v4\Full", "Install", 0);
			Reg(@"v4\Client", "Version", "4.0.30319"); // three parts, as the v4 installer writes it
			Assert.True(V40CORGInstalled);
			Reg(@"v4\Client", "Install", 1, "Version", "4.5.50709");
			Assert.True(IsCompatibleForV35SP1 && IsCompatibleForV40CORG);
			Assert.False(V35SP1Installed || IsCompatibleForV40FORG);
			Assert.Equal(new Version(4, 5, 50709), V40CVersion);
			Assert.False(V40CORGInstalled);
		}

		[Fact]
		public void CollectionHelpers()
		{
			// Add with a ref creates the collection when it is null. The Flush helpers return the
			// contents and empty the collection, as the final zero total shows, and a dictionary
			// entry prints as its KeyValuePair.
			List<int> list = null;
			Utility.Add(ref list, 1);
			Utility.Add(ref list, 2);
			Dictionary<string, int> dict = null;
			Utility.Add(ref dict, "a", 1);
			Assert.Equal(1, dict.GetValueOr("a", 5));
			Assert.Equal(5, dict.GetValueOr("b", 5));
			Assert.Equal("1 2", J(list.ToArrayLocked()));
			Assert.Equal("2 4", J(list.ToArrayLocked(x => x * 2)));
			Assert.True(list.RemoveLocked(1) && !list.RemoveLocked(1));
			Assert.Equal("2", J(list.FlushLocked()));
			Assert.Equal("[a, 1]", J(dict.FlushLocked()));
			var q = new Queue<string>();
			// EnqueueLocked returns the new count, and DequeueLocked gives null on an empty queue
			// instead of throwing.
			Assert.Equal(1, q.EnqueueLocked("a"));
			Assert.Equal(2, q.EnqueueLocked("b"));
			Assert.Equal("a", q.DequeueLocked());
			Assert.Equal(1, q.GetCountLocked());
			q.ClearLocked();
			Assert.Null(q.DequeueLocked());
			q.Enqueue("c");
			Assert.Equal("c", J(q.FlushLocked()));
			Assert.Equal(0, list.Count + dict.Count + q.Count);
		}

		/// <summary>
		/// Returns at most two bytes per Read, so ReadBytes must loop until it has the count asked
		/// for.
		/// </summary>
		class Trickle : MemoryStream
		{
			public Trickle(byte[] data) : base(data) { }
			public override int Read(byte[] b, int o, int n) { return base.Read(b, o, Math.Min(n, 2)); }
		}

		[Fact]
		public void StreamsEqualityDisposal()
		{
			var ms = new MemoryStream();
			ms.WriteBytes(new byte[] { 1, 2, 3, 4, 5 });
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, new Trickle(ms.ToArray()).ReadBytes(4));
			// Asking for six of five bytes gives six bytes with a trailing zero.
			Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0 }, new Trickle(ms.ToArray()).ReadBytes(6));
			Assert.True(Utility.AreEqual((string[])null, null) && Utility.AreEqual(new[] { "a" }, new[] { "a" }));
			Assert.False(Utility.AreEqual(new[] { "a" }, null) || Utility.AreEqual(new[] { "a" }, new[] { "a", "b" }));
			Assert.False(Utility.AreEqual(new[] { "a" }, new[] { "b" }) || Utility.AreEqual(new byte[] { 1 }, new byte[] { 2 }));
			((IDisposable)null).DisposeIfNotNull();
			var f = new Res { Fail = true };
			// The exception from DisposeImpl does not escape Dispose, and the second call does not
			// run it again.
			f.Dispose();
			f.Dispose();
			Assert.True(f.Disposed && f.Count == 1);
		}

		[Fact]
		public void BlankStrings()
		{
			// The ideographic space counts as blank, but the no-break space does not.
			Assert.True("".IsBlank() && " \u3000\t\r\n".IsBlank());
			Assert.False(" a ".IsBlank() || "\u00a0".IsBlank());
			Assert.True("x".IsNotBlank() && ((string)null).IsNullOrBlank() && " ".IsNullOrBlank());
			Assert.False(" ".IsNotBlank() || "x".IsNullOrBlank());
		}

		[Fact]
		public void DatesAndTimeSpans()
		{
			var dt = new DateTime(2012, 3, 4, 5, 6, 7, 895);
			// Serializing keeps only tens of milliseconds and truncates: 895 ms comes back as 890.
			Assert.Equal(dt.AddMilliseconds(-5), Utility.GetDateTime(Utility.Serialize(dt)));
			var s = TimeSpan.FromSeconds(3);
			Assert.Equal(TimeSpan.FromSeconds(4.5), s.Multiply(1.5));
			Assert.Equal(TimeSpan.FromSeconds(1.5), s.Divide(2));
			Assert.Equal(s, s.Multiply(-1).Abs());
		}

		class Npc : NotifyPropertyChangedImpl
		{
			public void Fire(string name) { FirePropertyChanged(name); }
		}

		[Fact]
		public void NotifyPropertyChanged()
		{
			var n = new Npc();
			// Firing with no handler attached must not throw.
			n.Fire("A");
			var seen = new List<string>();
			PropertyChangedEventHandler h = (o, e) => { Assert.Same(n, o); seen.Add(e.PropertyName); };
			n.PropertyChanged += h;
			n.Fire("B");
			n.PropertyChanged -= h;
			n.Fire("C");
			Assert.Equal(new[] { "B" }, seen);
		}

		[Fact]
		public void ChronosAndJoinSafely()
		{
			// The first wait consumes the auto-reset event, while the manual one stays set.
			var auto = Chronos.CreateAutoResetEvent(true);
			Assert.True(auto.WaitOne(0));
			Assert.False(auto.WaitOne(0));
			var manual = Chronos.CreateManualResetEvent(true);
			Assert.True(manual.WaitOne(0) && manual.WaitOne(0));
			// The thread blocks on the now reset event. JoinSafely must let it finish and then
			// dispose that event, and it also accepts a never-started thread and a null thread.
			var th = Chronos.CreateThread(() => auto.WaitOne());
			th.Start();
			th.JoinSafely(auto, new object());
			Assert.False(th.IsAlive);
			Assert.Throws<ObjectDisposedException>(() => auto.WaitOne(0));
			Chronos.CreateThread(() => { }).JoinSafely(manual, null);
			((Thread)null).JoinSafely(Chronos.CreateAutoResetEvent(false), null);
		}
	}
}
