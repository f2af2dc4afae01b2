/*
 * Implements a Service that keeps boards in Menus and comments in Comments, each locked on its own
 * dictionary because answers may run on other threads. Tests fill it through AddBoard, AddArticle
 * and AddComment, and set the error fields to make menus, reads or posts fail. The overridden Impl
 * methods read from these dictionaries: menus return a snapshot, and each MemoryReader returns
 * only the comments added since its last read. Posts are recorded in Posted instead of being sent
 * anywhere. The time of each comment and of each reported server clock is shifted by
 * ServerClockOffset. MemoryProvider does the same for a fixed list of boards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Ixrodor.Tests
{
    // A service plug-in of the test's own, as a caller would write one: boards and comments served from memory.
    // Comment data: { author, mail, server time "o" }; a body "END" marks the end of the article.
    public class MemoryService : Service
    {
        /// <summary>
        /// Public fields that tests set directly to shape the service's answers.
        /// </summary>
        public string DomainName = "bbs.test";
        public TimeSpan ReadInterval = TimeSpan.FromSeconds(10);
        public bool Scheduling = true;
        public bool AnswerOnThread;
        /// <summary>
        /// When set, the matching operation reports this exception instead of data: menus and reads
        /// through their handler, posts by throwing.
        /// </summary>
        public Exception MenuError, ReadError, PostError;
        /// <summary>
        /// Added to DateTime.UtcNow wherever the service reports a server time, so tests can give
        /// the server a skewed clock.
        /// </summary>
        public TimeSpan ServerClockOffset;
        public readonly Dictionary<BoardKey, List<ArticleInfo>> Menus = new Dictionary<BoardKey, List<ArticleInfo>>();
        public readonly Dictionary<ArticleKey, List<Comment>> Comments = new Dictionary<ArticleKey, List<Comment>>();
        public readonly List<string[]> Posted = new List<string[]>();
        /// <summary>
        /// Incremented with Interlocked by every reader call, including calls that then report
        /// ReadError.
        /// </summary>
        public int Reads;

        public override string Domain { get { return DomainName; } }
        public override TimeSpan MinimumReadInterval { get { return ReadInterval; } }
        public override bool NeedScheduling { get { return Scheduling; } }

        public Board AddBoard(string name)
        {
            var desc = new BoardDesc(new BoardKey(this, name), Domain, name);
            // Replaces any existing list for that key, so calling AddBoard again for the same name
            // empties the board's menu.
            lock (Menus) Menus[desc.Key] = new List<ArticleInfo>();
            return GetBoard(desc);
        }

        public ArticleInfo AddArticle(Board board, string name, string title, int count = 0, DateTime? created = null)
        {
            var key = new ArticleKey(board.Key, name);
            var info = new ArticleInfo(this, DescOf(key), title, count, created);
            lock (Menus) Menus[board.Key].Add(info);
            // An existing comment list is kept, so adding the same article again keeps its
            // comments, while Menus receives another entry.
            lock (Comments) if (!Comments.ContainsKey(key)) Comments[key] = new List<Comment>();
            return info;
        }

        public void RemoveArticle(Board board, ArticleKey key)
        {
            // Only the menu entry goes; the article's comments stay in Comments and can still be
            // read.
            lock (Menus) Menus[board.Key].RemoveAll(a => a.Key == key);
        }

        public Comment AddComment(ArticleKey key, string body, DateTime? serverTime = null, string author = "name")
        {
            lock (Comments)
            {
                // Throws KeyNotFoundException unless AddArticle created the article first.
                var list = Comments[key];
                var time = serverTime ?? DateTime.UtcNow + ServerClockOffset;
                var data = new[] { author, "sage", time.ToLocalTime().ToString("o") }; // the date line in local time
                var lines = new[] { body };
                // Numbers start at 1: with two comments already in the list, the new one is number
                // 3, and its type is worked out by CheckCommentType as for read comments.
                var comment = new Comment(list.Count + 1, time, lines, data, CheckCommentType(list.Count + 1, lines, data));
                list.Add(comment);
                return comment;
            }
        }

        public static ArticleDesc DescOf(ArticleKey key)
        {
            // Reflection reaches ArticleDesc's non-public (ArticleKey, Uri) constructor, passing
            // the key's PermanentUrl.
            return (ArticleDesc)typeof(ArticleDesc).GetConstructor(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null,
                new[] { typeof(ArticleKey), typeof(Uri) }, null).Invoke(new object[] { key, key.PermanentUrl });
        }

        void Answer(Action action)
        {
            // With AnswerOnThread the handler runs on a new thread, so the request returns before
            // the answer; otherwise it is answered on the caller's thread.
            if (AnswerOnThread) new Thread(() => action()).Start();
            else action();
        }

        protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc)
        {
            bdesc = null;
            adesc = null;
            if (location.Host != Domain) return false;
            var parts = location.AbsolutePath.Trim('/').Split('/');
            var board = new BoardKey(this, parts[0]);
            bdesc = new BoardDesc(board, Domain, parts[0]);
            if (parts.Length > 1) adesc = DescOf(new ArticleKey(board, parts[1]));
            return true;
        }

        protected override void CreateArticleMenuImpl(BoardDesc desc, ArticleMenuHandlerRaw handler)
        {
            Answer(() =>
            {
                if (MenuError != null) { handler(null, null, MenuError); return; }
                ArticleInfo[] list;
                // The menu is copied under the lock, so the handler gets a fixed array and runs
                // outside the lock.
                lock (Menus) list = Menus[desc.Key].ToArray();
                handler(list, DateTime.UtcNow + ServerClockOffset, null);
            });
        }

        protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc, bool realtime)
        {
            return new MemoryReader(this, desc.Key);
        }

        protected override ArticleReader CreateArticleReaderImpl(Stream stream)
        {
            throw new NotSupportedException();
        }

        protected override CommentContents ExtractCommectContentsImpl(ArticleKey articleKey, Comment comment)
        {
            // A comment without data is read as three nulls, so author, mail and time come out
            // null.
            var data = comment.Data ?? new string[3];
            // RoundtripKind keeps the offset carried by the "o" text that AddComment wrote in
            // local time.
            DateTime? time = data[2] == null ? (DateTime?)null : DateTime.Parse(data[2], null, System.Globalization.DateTimeStyles.RoundtripKind);
            return new CommentContents(comment, data[0], null, data[1], null, null, time, null);
        }

        protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data)
        {
            // Every comment is Written; EndOfArticle is added only when the first body line is
            // exactly "END".
            return CommentType.Written | (body.Length > 0 && body[0] == "END" ? CommentType.EndOfArticle : 0);
        }

        protected override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body)
        {
            return new MemoryPostingSession(this, desc, author, mailto, body);
        }

        public class MemoryReader : ArticleReaderBase
        {
            readonly MemoryService service;
            readonly ArticleKey key;
            /// <summary>
            /// The count of comments this reader has already handed out.
            /// </summary>
            int read;

            public MemoryReader(MemoryService service, ArticleKey key)
            {
                this.service = service;
                this.key = key;
            }

            protected override void DisposeImpl() { }

            /// <summary>
            /// After Reset, the next read returns the article's comments from the first one again.
            /// </summary>
            public override void Reset() { read = 0; }

            public override void GetNewCommentsImpl<T>(CommentArchiveHandler<T> handler, T state)
            {
                Interlocked.Increment(ref service.Reads);
                if (service.ReadError != null) { handler(null, service.ReadError, state); return; }
                var archive = new CommentArchive();
                lock (service.Comments)
                {
                    // Skipping and recounting under one lock means no comment can be added in
                    // between. With 3 comments and read at 0, all 3 are returned and read becomes
                    // 3; after two more are added, the next call returns just those 2.
                    archive.AddRange(service.Comments[key].Skip(read));
                    read = service.Comments[key].Count;
                }
                // ServerTime carries the clock offset, while ResponseTime is the local UTC time.
                archive.ServerTime = DateTime.UtcNow + service.ServerClockOffset;
                archive.ResponseTime = DateTime.UtcNow;
                handler(archive, null, state);
            }
        }

        public class MemoryPostingSession : PostingSession
        {
            readonly MemoryService service;
            readonly ArticleDesc desc;
            readonly string author, mail;
            readonly string[] body;

            public MemoryPostingSession(MemoryService service, ArticleDesc desc, string author, string mail, string[] body)
            {
                this.service = service;
                this.desc = desc;
                this.author = author;
                this.mail = mail;
                this.body = body;
            }

            public override ArticleDesc ArticleDesc { get { return desc; } }
            public override string Author { get { return author; } }
            public override string Trip { get { return null; } }
            public override string Mail { get { return mail; } }
            public override string[] Body { get { return body; } }

            protected override string PostMessageImpl(PostingContext context, TimeSpan timeout, IWebProxy proxy)
            {
                // Unlike menus and reads, a post error is thrown to the caller; otherwise the body
                // is recorded and "posted" returned.
                if (service.PostError != null) throw service.PostError;
                lock (service.Posted) service.Posted.Add(body);
                return "posted";
            }
        }
    }

    // A provider plug-in of the test's own: its board menu lists the given boards.
    public class MemoryProvider : Provider
    {
        public readonly List<BoardInfo> Boards = new List<BoardInfo>();
        public Exception MenuError;

        public override string Title { get { return "memory"; } }

        protected override void CreateBoardMenuImpl(BoardMenuHandler handler)
        {
            // The board list is copied, so later changes to Boards do not alter a menu already
            // handed out.
            if (MenuError != null) handler(null, MenuError);
            else handler(Boards.ToArray(), null);
        }
    }
}
