/*
 * Contains LocalHttp, a loopback HTTP server whose serve delegate handles each request on one
 * background thread, and tests built on it. The tests cover HttpGrowContent reading only the new
 * bytes of a growing resource, with and without range support. They also cover NetUtility.QueryUrl
 * in its synchronous and asynchronous forms. The rest test endpoint and address parsing, URL
 * detection and scheme repair, ASCII-art detection, Shift_JIS line reading and writing,
 * Stream.Skip and HttpPostingContext.Reset. Grow acts as a growing file; each test changes its
 * captured data string between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
	// A loopback HTTP server of the tests' own: serve sets status and headers and returns the body.
	sealed class LocalHttp : IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		/// <summary>
		/// The port is picked by FreePort when the instance is created, and the listener takes it
		/// in the constructor.
		/// </summary>
		public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";

		public LocalHttp(Func<HttpListenerRequest, HttpListenerResponse, byte[]> serve)
		{
			listener.Prefixes.Add(Url);
			listener.Start();
			new Thread(() =>
			{
				try
				{
					for (;;)
					{
						var c = listener.GetContext();
						// A null body is sent as an empty one, and ContentLength64 is set before
						// writing so the reply length is exact.
						var body = serve(c.Request, c.Response) ?? new byte[0];
						c.Response.ContentLength64 = body.Length;
						c.Response.OutputStream.Write(body, 0, body.Length);
						c.Response.Close();
					}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
		}

		public static int FreePort()
		{
			// Port 0 lets the system assign a free port, which is read back and released at once.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>
		/// Closing the listener ends the serving thread through the exception from the pending
		/// GetContext.
		/// </summary>
		public void Dispose() { listener.Close(); }
	}

	public class NetTests
	{
		// A growing file: weak ETag, "Range: bytes=N-" honoured if ranges; 404 if data is null.
		static byte[] Grow(HttpListenerRequest q, HttpListenerResponse r, string data, bool ranges, List<int> sent)
		{
			if (data == null) { r.StatusCode = 404; return null; }
			// The tag is the data length in quotes, sent in weak form; If-None-Match is compared
			// against the strong form. For "abc" this gives ETag W/"3".
			var tag = "\"" + data.Length + "\"";
			r.AddHeader("ETag", "W/" + tag);
			var range = q.Headers["Range"];
			// "bytes=N-" loses its six-character prefix and trailing dash, leaving N; when ranges
			// is false the Range header is ignored and the whole data is sent.
			var from = range == null || !ranges ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
			// Offset 0 gives 200, a matching tag gives 304, an offset inside the data gives 206,
			// anything past the end gives 416. For "abcde" and "bytes=3-" this is 206 with body
			// "de" and Content-Range "bytes 3-4/5".
			r.StatusCode = from == 0 ? 200 : q.Headers["If-None-Match"] == tag ? 304 : from < data.Length ? 206 : 416;
			sent.Add(r.StatusCode);
			if (r.StatusCode == 206)
				r.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
			// Only 2xx replies carry a body, the data from the requested offset on.
			return r.StatusCode / 100 == 2 ? Encoding.ASCII.GetBytes(data.Substring(from)) : null;
		}

		static string Body(HttpWebResponse r)
		{
			if (r == null) return null;
			// A null response gives null; the using disposes the response after reading.
			using (r) using (var s = new StreamReader(r.GetResponseStream())) return s.ReadToEnd();
		}

		[Fact]
		public void GrowContent_ReadsOnlyTheNewBytes()
		{
			var data = "abc";
			var sent = new List<int>();
			using (var http = new LocalHttp((q, r) => Grow(q, r, data, true, sent)))
			using (var g = new HttpGrowContent(new Uri(http.Url)))
			{
				// First read: 200 with "abc". After growing to "abcde", a range from 3 gives 206
				// with "de"; then the matching tag gives 304 and RetrieveData returns null.
				Assert.Equal("abc", Body(g.RetrieveData(0)));
				data = "abcde";
				Assert.Equal("de", Body(g.RetrieveData(0)));
				Assert.Null(g.RetrieveData(0));
				data = "abcdef";
				// The test expects -1 to give "ef" from "abcdef", one byte before the 5 already
				// read.
				Assert.Equal("ef", Body(g.RetrieveData(-1)));
				Assert.Equal(new[] { 200, 206, 304, 206 }, sent);
			}
		}

		[Fact]
		public void GrowContent_WholeReplies_SkipReadBytes_AndShrinkingIsAnError()
		{
			var data = "abc";
			using (var http = new LocalHttp((q, r) => Grow(q, r, data, false, new List<int>())))
			using (var g = new HttpGrowContent(new Uri(http.Url)))
			{
				Assert.Equal("abc", Body(g.RetrieveData(0)));
				data = "abcde";
				// The server here always sends the whole file with 200, and the test expects
				// HttpGrowContent to skip the 3 bytes already read, leaving "de".
				Assert.Equal("de", Body(g.RetrieveData(0)));
				Assert.Null(g.RetrieveData(0));
				data = "ab";
				// Shrinking from 5 to 2 bytes throws; the test expects the next call to return the
				// whole "ab", and after the later shrink, the whole "abc".
				Assert.Throws<InvalidDataException>(() => g.RetrieveData(0));
				Assert.Equal("ab", Body(g.RetrieveData(0)));
				data = "a";
				Assert.Throws<InvalidDataException>(() => g.RetrieveData(0));
				data = "abc";
				Assert.Equal("abc", Body(g.RetrieveData(0)));
			}
		}

		[Fact]
		public void GrowContent_Async_RangePastTheEndIsEmpty_ErrorsReachTheHandler()
		{
			var data = "abc";
			using (var http = new LocalHttp((q, r) => Grow(q, r, data, true, new List<int>())))
			using (var g = new HttpGrowContent(new Uri(http.Url)))
			{
				g.ReadSize = 10;
				// With ReadSize 10 and 3 bytes of data, the handler is expected to get a null
				// response and null error, with the state "s" passed through.
				Assert.Equal(new object[] { null, null, "s" }, Async(g));
				data = null;
				g.Reset();
				var got = Async(g);
				// After Reset, a 404 reaches the handler as both the response and a WebException,
				// not as a throw.
				Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)got[0]).StatusCode);
				Assert.IsType<WebException>(got[1]);
			}
		}

		static object[] Async(HttpGrowContent g)
		{
			// Waits up to 5 s for the handler to run and returns its three arguments.
			object[] got = null;
			using (var done = new ManualResetEvent(false))
			{
				g.RetrieveData(0, (r, e, s) => { got = new object[] { r, e, s }; done.Set(); }, "s");
				Assert.True(done.WaitOne(5000));
			}
			return got;
		}

		[Fact]
		public void QueryUrl_GivesTheBody_SyncAndAsync()
		{
			using (var http = new LocalHttp((q, r) => Encoding.ASCII.GetBytes("hello")))
			{
				Assert.Equal("hello", Encoding.ASCII.GetString(NetUtility.QueryUrl(http.Url)));
				object[] got = null;
				using (var done = new ManualResetEvent(false))
				{
					// The asynchronous form hands the handler the response, the body bytes, any
					// error and the state.
					NetUtility.QueryUrl(http.Url, (r, c, e, s) => { got = new object[] { r.StatusCode, Encoding.ASCII.GetString(c), e, s }; done.Set(); }, "s");
					Assert.True(done.WaitOne(5000));
				}
				Assert.Equal(new object[] { HttpStatusCode.OK, "hello", null, "s" }, got);
			}
		}

		[Fact]
		public void QueryUrl_FailureGivesNullOrTheError()
		{
			using (var http = new LocalHttp((q, r) => { r.StatusCode = 404; return null; }))
			using (var done = new ManualResetEvent(false))
			{
				// A 404 gives null synchronously, and a WebException in the asynchronous form.
				Assert.Null(NetUtility.QueryUrl(http.Url));
				Exception error = null;
				NetUtility.QueryUrl(http.Url, (r, c, e, s) => { error = e; done.Set(); });
				Assert.True(done.WaitOne(5000));
				Assert.IsType<WebException>(error);
			}
			// A port nobody listens on also gives null.
			Assert.Null(NetUtility.QueryUrl("http://127.0.0.1:" + LocalHttp.FreePort() + "/"));
		}

		[Fact]
		public void EndPoints_Addresses_AndNetworkOrder()
		{
			var ep = NetUtility.GetEndPoint("10.1.2.3:8080", false);
			Assert.Equal("10.1.2.3:8080", NetUtility.Serialize(ep));
			Assert.Equal(99, NetUtility.GetEndPoint("10.1.2.3", 99).Port);
			// Without a port, the call with false is expected to throw FormatException, while the
			// int overload supplies 99.
			Assert.Throws<FormatException>(() => NetUtility.GetEndPoint("10.1.2.3", false));
			Assert.Null(NetUtility.GetIPAddress("localhost", false));
			// The test expects "localhost" to resolve to the loopback address only when the second
			// argument is true.
			Assert.Equal(IPAddress.Loopback, NetUtility.GetIPAddress("localhost", true));

			var ip = IPAddress.Parse("10.1.2.3");
			Assert.True(NetUtility.AreConnectable(null, IPAddress.Loopback) && NetUtility.AreConnectable(ip, null));
			Assert.True(NetUtility.AreConnectable(ip, IPAddress.Parse("10.9.9.9")));
			Assert.False(NetUtility.AreConnectable(ip, IPAddress.Loopback));

			var ms = new MemoryStream();
			// Network order is big-endian, so 0x01020304 is written as bytes 1, 2, 3, 4 and read
			// back unchanged.
			ms.WriteIntAsNetworkOrder(0x01020304);
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, ms.ToArray());
			ms.Position = 0;
			Assert.Equal(0x01020304, ms.ReadIntAsNetworkOrder());
		}

		[Fact]
		public void Urls_2chStyleLinksGetTheirScheme()
		{
			var text = "see ttp://a.example/x?y=1 and tps://b.example/ or http://c.example/z";
			Assert.Equal(new[] { "http://a.example/x?y=1", "https://b.example/", "http://c.example/z" }, NetUtility.FindUrl(text));
			Assert.Equal(new[] { "ttp://a.example/x?y=1", "tps://b.example/", "http://c.example/z" }, NetUtility.MatchUrl(text).Select(m => m.Value));
			Assert.Equal(new[] { "http://a/", "http://a/", "https://a/", "https://a/", "ftp://a/", "a.b" },
				new[] { "TTP://a/", "tp://a/", "ttps://a/", "tps://a/", "ftp://a/", "a.b" }.Select(NetUtility.SupplyUrlScheme));
		}

		/// <summary>
		/// A line of art box characters followed by text characters: L(5, 3) is five '─' and then
		/// three 'あ'.
		/// </summary>
		static string L(int art, int text) { return new string('─', art) + new string('あ', text); }

		[Fact]
		public void IsAsciiArt_TellsArtFromProse()
		{
			Assert.True(BbsUtility.IsAsciiArt(new[] { "", "┏━━━━━━━━┓", "┃　∧＿∧　　┃", "┃（　´∀｀）┃", "┗━━━━━━━━┛", "" }));
			Assert.False(BbsUtility.IsAsciiArt(new[] { "今日はいい天気ですね。", "散歩に行きたいけれど", "仕事が山のように残って", "出かけられません。" }));
		}

		[Fact]
		public void IsAsciiArt_JudgesTheThreeMiddleNonBlankLines()
		{
			// Only the three middle lines decide: five art plus four text passes, while four art
			// plus five text fails.
			Assert.True(BbsUtility.IsAsciiArt(new[] { L(0, 30), L(5, 3), L(5, 3), L(5, 4), L(0, 30) }));
			Assert.False(BbsUtility.IsAsciiArt(new[] { L(0, 30), L(5, 3), L(5, 3), L(4, 5), L(0, 30) }));
			// Leading blank and whitespace-only lines are skipped before the middle lines are
			// picked.
			Assert.True(BbsUtility.IsAsciiArt(new[] { "", " ", L(0, 30), L(5, 3), L(5, 3), L(5, 4), L(0, 30) }));
			// Lines of art characters alone can still fail, as both of these cases show.
			Assert.False(BbsUtility.IsAsciiArt(new[] { L(0, 30), L(9, 0), L(9, 0), L(5, 0), L(0, 30) }));
			Assert.False(BbsUtility.IsAsciiArt(new[] { "", L(30, 0), L(30, 0), L(30, 0), "　" }));
		}

		[Fact]
		public void NetworkWriterAndReader_ShiftJisLines()
		{
			var ms = new MemoryStream();
			using (var w = new NetworkWriter(ms)) { w.WriteLine("日本語"); w.WriteLine("二行目"); }
			// Shift_JIS codes each of the three characters of the first line in two bytes, so the
			// first six bytes are that line.
			Assert.Equal(Encoding.GetEncoding("Shift_JIS").GetBytes("日本語"), ms.ToArray().Take(6));
			using (var r = new NetworkReader(new MemoryStream(ms.ToArray())))
				Assert.Equal(new[] { "日本語", "二行目", null }, new[] { r.ReadLine(), r.ReadLine(), r.ReadLine() });
		}

		class NoSeek : MemoryStream
		{
			public NoSeek(byte[] b) : base(b) { }
			/// <summary>
			/// Reporting CanSeek as false forces Skip to read the bytes away instead of seeking.
			/// </summary>
			public override bool CanSeek { get { return false; } }
		}

		[Fact]
		public void Skip_SeeksOrReadsAway()
		{
			var data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
			foreach (var s in new Stream[] { new MemoryStream(data), new NoSeek(data) })
			{
				s.Skip(4100);
				// Byte 4100 holds (byte)4100, which is 4; skipping 99 from position 4101 lands on
				// byte 4200.
				Assert.Equal(data[4100], s.ReadByte());
				s.Skip(99);
				Assert.Equal(data[4200], s.ReadByte());
				s.Skip(5000);
				// Skipping past the end is expected not to throw, leaving the stream at its end.
				Assert.Equal(-1, s.ReadByte());
			}
		}

		[Fact]
		public void PostingContext_ResetForgetsFieldsAndCookies()
		{
			var c = new HttpPostingContext();
			c.Fields["FROM"] = "name";
			c.Cookies.Add(new Cookie("k", "v", "/", "127.0.0.1"));
			c.Reset();
			Assert.Empty(c.Fields);
			Assert.Equal(0, c.Cookies.Count);
		}
	}
}
