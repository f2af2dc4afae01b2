// Stand-in for Microsoft.VisualBasic.FileIO, which Debian's Mono lacks: only what ImageFileManager calls.
// DeleteDirectory deletes for good, or moves the folder to the user's freedesktop Trash
// ($XDG_DATA_HOME/Trash, else ~/.local/share/Trash) for RecycleOption.SendToRecycleBin.
using System;
using System.IO;

namespace Microsoft.VisualBasic.FileIO
{
	public enum UIOption { OnlyErrorDialogs = 2, AllDialogs = 3 }

	public enum RecycleOption { DeletePermanently = 2, SendToRecycleBin = 3 }

	public enum UICancelOption { DoNothing = 2, ThrowException = 3 }

	public static class FileSystem
	{
		/// <summary>
		/// This stub ignores showUI and onUserCancel, so it shows no dialog, unlike the .NET
		/// method, which can show progress and confirmation dialogs.
		/// </summary>
		public static void DeleteDirectory(string directory, UIOption showUI, RecycleOption recycle, UICancelOption onUserCancel)
		{
			var path = Path.GetFullPath(directory);
			if (!Directory.Exists(path)) throw new DirectoryNotFoundException(path);
			if (recycle == RecycleOption.DeletePermanently)
			{
				Directory.Delete(path, true);
				return;
			}

			var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
			if (string.IsNullOrEmpty(data)) data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".local/share");
			var trash = Path.Combine(data, "Trash");
			Directory.CreateDirectory(Path.Combine(trash, "files"));
			Directory.CreateDirectory(Path.Combine(trash, "info"));

			var folder = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
			var name = folder;
			for (var i = 2; File.Exists(Path.Combine(trash, "info", name + ".trashinfo")); i++)
			{
				name = folder + "." + i;
			}
			File.WriteAllText(Path.Combine(trash, "info", name + ".trashinfo"), string.Format(
				"[Trash Info]\nPath={0}\nDeletionDate={1:yyyy-MM-ddTHH:mm:ss}\n", Uri.EscapeUriString(path), DateTime.Now));
			Directory.Move(path, Path.Combine(trash, "files", name));
		}
	}
}
