/*
 * Decides where downloaded images are stored under SaveImagePath, and writes, reads and removes
 * those files. A storage folder is built from the optional date, board and article levels selected
 * by the three static flags. PrepareStoreDirectory creates that folder before Save or
 * GetStoreFilePath use it. File names come from URLs, and extensions from System.Drawing image
 * format GUIDs. Expired date folders are found by name and deleted on a BackgroundWorker, either
 * permanently or into the recycle bin.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.VisualBasic.FileIO;

namespace Ixrodor
{
    public static class ImageFileManager
    {
        /// <summary>
        /// Resolved to a full path on every access through RootPath, so a relative value depends on
        /// the current directory at the time of each call.
        /// </summary>
        public static string SaveImagePath;
        public static bool GroupImagesByDate;
        public static bool GroupImagesByBoard;
        public static bool GroupImagesByArticle;

        private static string RootPath
        {
            get { return Path.GetFullPath(SaveImagePath); }
        }

        /// <summary>
        /// Used as a set, with each key mapped to itself. The volume and directory separators are
        /// included, so a title cannot add subfolders or a drive prefix.
        /// </summary>
        private static readonly IDictionary<char, char> InvalidPathChars;
        static ImageFileManager()
        {
            var separators = new[]{ Path.VolumeSeparatorChar, Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var invalidPath = Path.GetInvalidPathChars();
            var invalidFileName = Path.GetInvalidFileNameChars();

            var chars = separators.Concat(invalidPath).Concat(invalidFileName).Distinct();
            InvalidPathChars = chars.ToDictionary(ch => ch);
        }

        // 格納場所の日付を4.5時間前にずらす
        private static DateTime GetPerceptiveDateTime()
        {
            return Chronos.Now.AddHours(-4.5);
        }

        /// <summary>
        /// Replaces each character in the set with '-' and keeps the length the same. For example,
        /// "a/b:c" becomes "a-b-c".
        /// </summary>
        private static string SanitizePathName(string pathName)
        {
            var sb = new StringBuilder(pathName.Length);
            foreach (var ch in pathName)
            {
                if (!InvalidPathChars.ContainsKey(ch))
                    sb.Append(ch);
                else
                    sb.Append('-');
            }
            return sb.ToString();
        }

        private class DeleteArgument
        {
            public string[] Directories;
            public bool DeleteCompletely;
        }
        
        /// <summary>
        /// With all three flags on, a board named "img" and an article keyed "123" titled " Hi "
        /// give Root\yyyy-MM-dd\img\123 Hi. The board name and key name are used as given; only the
        /// title goes through SanitizePathName.
        /// </summary>
        private static string GetContainerPath(DateTime time, Board board, Article article)
        {
            string path = RootPath;

            if (GroupImagesByDate)
                path = Path.Combine(path, time.ToString("yyyy-MM-dd"));

            if (GroupImagesByBoard)
            {
                if (board == null || string.IsNullOrEmpty(board.Name))
                    path = Path.Combine(path, "_unknown_");
                else
                    path = Path.Combine(path, board.Name);
            }

            if (GroupImagesByArticle)
            {
                if (article == null || string.IsNullOrEmpty(article.Key.Name))
                    path = Path.Combine(path, "_unknown_");
                else
                {
                    path = Path.Combine(path, article.Key.Name);

                    // A null title counts as empty. The title is appended after a space to the key
                    // folder's name rather than added as its own level.
                    var title = (article.Title??string.Empty).Trim();
                    if (!string.IsNullOrEmpty(title))
                    {
                        title = SanitizePathName(title);
                        path += " " + title;
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// Matches a run of word characters or -+!#()[] followed by a dot and one of the listed
        /// image extensions.
        /// </summary>
        private static readonly Regex reFileName = new Regex(
            @"[-+!#\(\)\[\]\w]+\.(bmp|png|gif|tif|jpe?g|emf|wmf)",
            RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
        /// <summary>
        /// Prefers the last regex match anywhere in the path and query, so "/view?f=a.jpg" gives
        /// "a.jpg". Otherwise it uses the last segment. If that segment contains invalid file-name
        /// characters, for example "view.php?id=5", they become '_' and the result is
        /// "host-view.php_id=5.img".
        /// </summary>
        public static string ExtractFileNameFromUrl(Uri url)
        {
            var fn = Path.GetFileName(url.PathAndQuery);

            var mcs = reFileName.Matches(url.PathAndQuery);
            if (0 < mcs.Count)
            {
                fn = mcs[mcs.Count-1].Value;
            }
            else if (fn.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                var invalidFileNameChars = Path.GetInvalidFileNameChars();
                var sb = new StringBuilder(fn);
                for (int i = 0; i < sb.Length; i++)
                {
                    if (invalidFileNameChars.Contains(sb[i]))
                        sb[i] = '_';
                }
                fn = string.Format("{0}-{1}.{2}", url.Host, sb, "img");
            }

            return fn;
        }

        private static DateTime GetDateOfContainer(string path)
        {
            // The folder name must be exactly in yyyy-MM-dd form, and the parsed time is midnight
            // of that day.
            return DateTime.ParseExact(Path.GetFileNameWithoutExtension(path), "yyyy-MM-dd", null);
        }
        private static string[] EnumContainers()
        {
            if (!Directory.Exists(RootPath))
                return new string[0];

            // The wildcard picks ten-character names with dashes in the fifth and eighth places.
            // When the root folder does not exist, the method returns an empty array instead.
            return Directory.GetDirectories(RootPath, "????-??-??");
        }
        private static string PrepareStoreDirectory(Board board, Article article)
        {
            var path = GetContainerPath(GetPerceptiveDateTime(), board, article);
            // CreateDirectory creates every missing level of the nested path at once.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// An unknown GUID leaves the name unchanged. Otherwise the extension is replaced, so
        /// "x.img" with the JPEG GUID becomes "x.jpg".
        /// </summary>
        public static string SupplyProperExtention(string fileName, Guid imgGuid)
        {
            string ext = null;
            if (imgGuid == ImageFormat.Bmp.Guid) ext = "bmp";
            else if (imgGuid == ImageFormat.Emf.Guid) ext = "emf";
            else if (imgGuid == ImageFormat.Exif.Guid) ext = "exif";
            else if (imgGuid == ImageFormat.Gif.Guid) ext = "gif";
            else if (imgGuid == ImageFormat.Icon.Guid) ext = "ico";
            else if (imgGuid == ImageFormat.Jpeg.Guid) ext = "jpg";
            else if (imgGuid == ImageFormat.Png.Guid) ext = "png";
            else if (imgGuid == ImageFormat.Tiff.Guid) ext = "tif";
            else if (imgGuid == ImageFormat.Wmf.Guid) ext = "wmf";

            if (ext == null)
                return fileName;

            return Path.ChangeExtension(fileName, ext);
        }

        public static bool IsImageFileExtension(string extension)
        {
            // The extension must include its leading dot. ToLower makes the match
            // case-insensitive.
            switch (extension.ToLower())
            {
                case ".jpeg":
                case ".jpg":
                case ".png":
                case ".bmp":
                case ".gif":
                case ".tif":
                case ".emf":
                case ".wmf":
                    return true;
                default:
                    return false;
            }
        }

        public static string GetStoreFilePath(Board board, Article article, string filename)
        {
            return Path.Combine(PrepareStoreDirectory(board, article), filename);
        }

        /// <summary>
        /// Returns null for a missing, empty or unreadable file, so callers can treat null as
        /// having no usable cached copy.
        /// </summary>
        public static byte[] ReadCacheFile(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            try
            {
                var data = File.ReadAllBytes(filePath);
                if (data == null || data.Length == 0)
                    return null;
                return data;
            }
            catch{}
            return null;
        }

        public static void Save(Board board, Article article, string filename, byte[] data)
        {
            var path = PrepareStoreDirectory(board, article);
            // FileMode.Create overwrites an existing file with the same name in the folder.
            using (var output = new FileStream(Path.Combine(path, filename), FileMode.Create, FileAccess.Write))
            {
                output.Write(data, 0, data.Length);
                output.Flush();
            }
        }
        
        public static string[] GetExpiredDirectories(int daysToHoldSavedImages)
        {
            // A negative value turns expiry off.
            if (daysToHoldSavedImages < 0)
                return new string[0];

            // Folder dates are midnight while the threshold keeps the time of day. With 7 days at
            // 10:00, a folder dated seven days earlier is at midnight, before the threshold, so it
            // counts as expired.
            var threshold = Chronos.Now.AddDays(-daysToHoldSavedImages);
            return (
                from dir in EnumContainers()
                where GetDateOfContainer(dir) < threshold
                select dir).ToArray();
        }

        public static void DeleteExpiredDirectories(string[] dirs, bool deleteCompletely)
        {
            // Returns at once; deletion runs on a thread-pool thread. No ProgressChanged handler
            // is attached here.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(worker_DoWork);
            bw.RunWorkerAsync(
                new DeleteArgument
                {
                    Directories = dirs,
                    DeleteCompletely = deleteCompletely,
                });
        }

        private static void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var bw = (BackgroundWorker)sender;
            // Set before the first ReportProgress call, which requires this flag to be true.
            bw.WorkerReportsProgress = true;

            var arg = (DeleteArgument)e.Argument;
            var dirs = arg.Directories;
            for (int i = 0; i < dirs.Length; i++)
            {
                try
                {
                    // The recycle-bin path may show dialogs, and a user cancel is ignored rather
                    // than thrown.
                    if (arg.DeleteCompletely)
                        Directory.Delete(dirs[i], true);
                    else
                        FileSystem.DeleteDirectory(
                            dirs[i], 
                            UIOption.AllDialogs,
                            RecycleOption.SendToRecycleBin, 
                            UICancelOption.DoNothing);
                }
                catch (Exception ex)
                {
                    // A failed directory is logged and the loop moves on to the next one.
                    Console.WriteLine(ex);
                }

                // Reports the percentage handled so far. For three directories it reports 33, 66
                // and 100.
                bw.ReportProgress(100 * (i + 1) / dirs.Length);
            }
        }
    }
}
