/*
 * Tests the static DownloadManager, ImageFileManager and NgFilesDatabase. Because their state
 * outlives a test, the constructor and Dispose both reset the server-down status, and each
 * instance works in its own temporary directory that Dispose deletes. Get starts one download,
 * waits for its postprocess callback and joins the thread that ran it, so that thread has finished
 * before the next step. Down asks only whether a host is being refused: its preprocess returns
 * false, so no data is fetched, and the false return of DownloadDataAsync is what it reports.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
	public class DownloadTests : IDisposable
	{
		/// <summary>
		/// A fresh GUID per instance keeps tests that run at once out of each other's files.
		/// </summary>
		readonly string temp = Path.Combine(Path.GetTempPath(), "dl" + Guid.NewGuid().ToString("N"));

		public DownloadTests()
		{
			Directory.CreateDirectory(temp);
			DownloadManager.ResetServerDownStatus();
		}

		public void Dispose()
		{
			DownloadManager.ResetServerDownStatus();
			Directory.Delete(temp, true);
		}

		// Downloads url and waits until its thread has done with it; gives the postprocess arguments.
		static object[] Get(string url)
		{
			object[] got = null;
			Thread th = null;
			using (var done = new ManualResetEvent(false))
			{
				// A preprocess returning true lets the download proceed. Postprocess receives the
				// info object, response, data and exception, and signals the wait.
				Assert.True(DownloadManager.DownloadDataAsync(new Uri(url), null, (u, i, down) => true,
					(u, i, r, data, ex) => { got = new object[] { i, r, data, ex }; th = Thread.CurrentThread; done.Set(); }, "info"));
				Assert.True(done.WaitOne(5000));
			}
			// The callback runs before its thread has fully finished, so the join makes sure that
			// thread has finished before the next step.
			th.Join(5000);
			return got;
		}

		static bool Down(string url)
		{
			return !DownloadManager.DownloadDataAsync(new Uri(url), null, (u, i, down) => false, null, null);
		}

		[Fact]
		public void Download_HandsTheDataToPostprocess()
		{
			using (var http = new LocalHttp((q, r) => new byte[] { 1, 2, 3 }))
			{
				var got = Get(http.Url + "a.png");
				Assert.Equal("info", got[0]);
				Assert.Equal(HttpStatusCode.OK, ((HttpWebResponse)got[1]).StatusCode);
				Assert.Equal(new byte[] { 1, 2, 3 }, got[2]);
				Assert.Null(got[3]);
			}
		}

		[Fact]
		public void Download_DownHostsAreRefusedUntilReset()
		{
			// Answers with the status named in the path, e.g. /502 → 502, and no body.
			using (var http = new LocalHttp((q, r) => { r.StatusCode = int.Parse(q.Url.AbsolutePath.Substring(1)); return null; }))
			{
				foreach (var status in new[] { 404, 502, 500 })
				{
					var ex = (WebException)Get(http.Url + status)[3];
					Assert.Equal(status, (int)((HttpWebResponse)ex.Response).StatusCode);
					// Only 500 marks the host down; 404 and 502 leave it accepted.
					Assert.Equal(status == 500, Down(http.Url));
				}
			}
			DownloadManager.ResetServerDownStatus();
			Assert.False(Down("http://127.0.0.1/"));
			// A free port with nothing listening gives ConnectFailure, which also marks the host
			// down.
			var closed = "http://127.0.0.1:" + LocalHttp.FreePort() + "/";
			Assert.Equal(WebExceptionStatus.ConnectFailure, ((WebException)Get(closed)[3]).Status);
			Assert.True(Down(closed));
		}

		[Fact]
		public void Queue_FourThreadsAHost_PreprocessSkips_CancelAsyncTakesOnlyTheOwners()
		{
			// Four tasks of C hold a host's four threads at the gate; A's and B's queue behind the fifth.
			var url = new Uri("http://localhost:" + LocalHttp.FreePort() + "/");
			var ran = new ConcurrentQueue<string>();
			var gate = new ManualResetEvent(false);
			var posted = false;
			// Each task logs its owner in preprocess and blocks until the gate opens. It then
			// returns false, so nothing is fetched and postprocess never runs.
			Action<string> add = owner => DownloadManager.DownloadDataAsync(url, owner,
				(u, i, d) => { ran.Enqueue(owner); return !gate.WaitOne(5000); }, (u, i, r, data, ex) => posted = true, null);
			// Four C tasks start and block; the fifth stays queued.
			for (var i = 0; i < 5; i++) add("C");
			for (var i = 0; i < 50 && ran.Count < 4; i++) Thread.Sleep(20);
			Thread.Sleep(100);
			Assert.Equal(4, ran.Count);

			var other = new ManualResetEvent(false); // another host has threads of its own
			// Another host runs at once despite four blocked threads, so the limit is per host.
			// !other.Set() returns false, so the task does nothing more.
			DownloadManager.DownloadDataAsync(new Uri("http://127.0.0.1:1/"), null, (u, i, d) => !other.Set(), null, null);
			Assert.True(other.WaitOne(2000));

			for (var i = 0; i < 8; i++) add("A");
			for (var i = 0; i < 8; i++) add("B");
			// Cancels only the queued tasks owned by "A". After the gate opens, C runs 5 (4 + 1
			// queued), A 0 and B 8, 13 in all.
			DownloadManager.CancelAsync("A");
			gate.Set();
			for (var i = 0; i < 100 && ran.Count < 13; i++) Thread.Sleep(20);
			Thread.Sleep(100);
			Assert.Equal(new[] { 5, 0, 8 }, new[] { "C", "A", "B" }.Select(o => ran.Count(x => x == o)));
			Assert.False(posted);
		}

		static void Group(bool date, bool board, bool article)
		{
			ImageFileManager.GroupImagesByDate = date;
			ImageFileManager.GroupImagesByBoard = board;
			ImageFileManager.GroupImagesByArticle = article;
		}

		[Fact]
		public void Images_SavedByDateBoardAndArticle_ReadBack()
		{
			var svc = new MemoryService();
			var board = svc.AddBoard("news");
			var article = svc.AddArticle(board, "123", " a/b ").GetArticle();
			ImageFileManager.SaveImagePath = temp;
			Group(true, true, true);
			ImageFileManager.Save(board, article, "x.png", new byte[] { 7 });
			var path = ImageFileManager.GetStoreFilePath(board, article, "x.png");
			// The date folder uses local time moved back 4.5 hours, so a day rolls over at 4:30.
			// The article folder is the number, a space, and the trimmed title with "/" turned
			// into "-".
			Assert.Equal(Path.Combine(temp, DateTime.Now.AddHours(-4.5).ToString("yyyy-MM-dd"), "news", "123 a-b", "x.png"), path);
			Assert.Equal(new byte[] { 7 }, ImageFileManager.ReadCacheFile(path));
		}

		[Fact]
		public void Images_StorePathRules_AndEmptyOrMissingCache()
		{
			var svc = new MemoryService();
			var board = svc.AddBoard("news");
			ImageFileManager.SaveImagePath = temp;
			Group(false, true, true);
			// A null board or article becomes "_unknown_". A blank title leaves just the number.
			Assert.Equal(Path.Combine(temp, "_unknown_", "_unknown_", "x"), ImageFileManager.GetStoreFilePath(null, null, "x"));
			Assert.Equal(Path.Combine(temp, "news", "9", "x"), ImageFileManager.GetStoreFilePath(board, svc.AddArticle(board, "9", " ").GetArticle(), "x"));
			Group(false, false, false);
			var path = ImageFileManager.GetStoreFilePath(board, null, "x");
			Assert.Equal(Path.Combine(temp, "x"), path);
			// An empty file and a missing file both read as null.
			File.WriteAllBytes(path, new byte[0]);
			Assert.Null(ImageFileManager.ReadCacheFile(path));
			Assert.Null(ImageFileManager.ReadCacheFile(path + "y"));
		}

		[Fact]
		public void Images_FileNamesAndExtensions()
		{
			// The name is the last path segment with the query dropped and its case kept, or a
			// file name found in the query, or the bare segment.
			Assert.Equal("b.JPEG", ImageFileManager.ExtractFileNameFromUrl(new Uri("http://h/a.png/b.JPEG?s=1")));
			Assert.Equal("c(1).gif", ImageFileManager.ExtractFileNameFromUrl(new Uri("http://h/view?f=c(1).gif&x")));
			Assert.Equal("page", ImageFileManager.ExtractFileNameFromUrl(new Uri("http://h/dir/page")));
			// The extension is replaced by the format's, and Guid.Empty keeps the name as given.
			Assert.Equal("a.png", ImageFileManager.SupplyProperExtention("a.img", ImageFormat.Png.Guid));
			Assert.Equal("a.jpg", ImageFileManager.SupplyProperExtention("a.img", ImageFormat.Jpeg.Guid));
			Assert.Equal("a.img", ImageFileManager.SupplyProperExtention("a.img", Guid.Empty));
			Assert.True(new[] { ".JPEG", ".jpg", ".png", ".bmp", ".gif", ".tif", ".emf" }.All(ImageFileManager.IsImageFileExtension));
			Assert.False(ImageFileManager.IsImageFileExtension(".txt"));
		}

		[Fact]
		public void Images_ExpiredDirectoriesAreDeletedOrTrashed()
		{
			var root = ImageFileManager.SaveImagePath = Path.Combine(temp, "img");
			// Expected: date-named folders older than 3 days; today's folder and "other" are not
			// listed, and -1 lists none.
			Assert.Empty(ImageFileManager.GetExpiredDirectories(3));
			var old = new[] { "2000-01-01", "2000-01-02", DateTime.Now.ToString("yyyy-MM-dd"), "other" }
				.Select(d => Directory.CreateDirectory(Path.Combine(root, d)).FullName).ToArray();
			Assert.Equal(old.Take(2), ImageFileManager.GetExpiredDirectories(3).OrderBy(d => d));
			Assert.Empty(ImageFileManager.GetExpiredDirectories(-1));

			var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
			// Pointing XDG_DATA_HOME at temp sends trashed folders to temp/Trash/files. True
			// deletes outright and false moves to the trash, and the loop polls since either may
			// finish later.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
			try
			{
				var trashed = Path.Combine(temp, "Trash", "files", "2000-01-02");
				ImageFileManager.DeleteExpiredDirectories(new[] { old[0] }, true);
				ImageFileManager.DeleteExpiredDirectories(new[] { old[1] }, false);
				for (var i = 0; i < 100 && (Directory.Exists(old[0]) || !Directory.Exists(trashed)); i++) Thread.Sleep(20);
				Assert.False(Directory.Exists(old[0]) || Directory.Exists(old[1]));
				Assert.True(Directory.Exists(trashed));
				Assert.False(Directory.Exists(Path.Combine(temp, "Trash", "files", "2000-01-01")));
			}
			finally
			{
				Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
			}
		}

		// The library's base32hex: five bits a character, low bits first, "=" padded.
		static string B32(string text)
		{
			var md5 = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text));
			var s = "";
			// 128 bits in groups of five give 26 characters (25 full groups plus 3 bits), then the
			// "=".
			for (var bit = 0; bit < 128; bit += 5)
			{
				var v = 0;
				for (var k = 0; k < 5 && bit + k < 128; k++)
					v |= (md5[(bit + k) / 8] >> (bit + k) % 8 & 1) << k;
				s += "0123456789ABCDEFGHIJKLMNOPQRSTUV"[v];
			}
			return s + "=";
		}

		[Fact]
		public void NgFiles_ListedImagesGiveTheirComment()
		{
			// Entries: a valid hash with its comment twice, a too-short line, a hash with a
			// character outside the alphabet, and a "*"-prefixed comment whose star is dropped.
			// RecordCount is expected to be 2.
			File.WriteAllLines(Path.Combine(temp, "NGFiles.txt"), new[] { B32("one") + "グロ画像", "short", B32("one") + "グロ画像",
				"Z" + B32("three").Substring(1) + "bad char", B32("two") + "*marked" }, Encoding.GetEncoding("Shift_JIS"));
			var cwd = Environment.CurrentDirectory;
			// The database file is looked up in the current directory, so the test switches to
			// temp and restores it afterwards.
			Environment.CurrentDirectory = temp;
			try
			{
				Assert.Equal(2, NgFilesDatabase.RecordCount);
				Assert.Equal("グロ画像", NgFilesDatabase.IsMatch(Encoding.ASCII.GetBytes("one")));
				Assert.Equal("marked", NgFilesDatabase.IsMatch(Encoding.ASCII.GetBytes("two")));
				Assert.Null(NgFilesDatabase.IsMatch(Encoding.ASCII.GetBytes("three")));
			}
			finally
			{
				Environment.CurrentDirectory = cwd;
			}
		}
	}
}
