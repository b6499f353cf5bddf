// Stands in for Microsoft.VisualBasic's FileSystem.DeleteFile (namespace Microsoft.VisualBasic.FileIO),
// which Debian's Mono does not ship: JobCreatorPresenter.RemoveJobByItem sends a job package to the
// recycle bin through it. A stand-in in stubs/: it builds Microsoft.VisualBasic.dll, version 10.0.0.0,
// which Mono loads from the program's folder for the framework reference. The recycle bin is the
// freedesktop trash: $XDG_DATA_HOME/Trash, or else ~/.local/share/Trash.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.VisualBasic.FileIO
{
    /// <summary>
    /// Which dialogs a file operation shows (the values are the framework's).
    /// </summary>
    public enum UIOption
    {
        /// <summary>
        /// Only error dialogs; here none: an error is thrown.
        /// </summary>
        OnlyErrorDialogs = 2
    }

    /// <summary>
    /// Whether a deleted file goes to the recycle bin (the values are the framework's).
    /// </summary>
    public enum RecycleOption
    {
        /// <summary>
        /// Delete the file.
        /// </summary>
        DeletePermanently = 2,

        /// <summary>
        /// Move the file into the user's recycle bin.
        /// </summary>
        SendToRecycleBin = 3
    }

    /// <summary>
    /// File operations.
    /// </summary>
    public static class FileSystem
    {
        /// <summary>
        /// Deletes a file, or moves it into the trash; a missing file gives FileNotFoundException.
        /// </summary>
        public static void DeleteFile(string file, UIOption showUI, RecycleOption recycle)
        {
            var path = Path.GetFullPath(file);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Could not find file '" + path + "'.", path);
            }

            if (recycle == RecycleOption.DeletePermanently)
            {
                File.Delete(path);
                return;
            }

            var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(data))
            {
                data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            }

            var files = Directory.CreateDirectory(Path.Combine(data, "Trash", "files")).FullName;
            var info = Directory.CreateDirectory(Path.Combine(data, "Trash", "info")).FullName;
            var name = Path.GetFileName(path);
            for (var n = 2; File.Exists(Path.Combine(files, name)) || File.Exists(Path.Combine(info, name + ".trashinfo")); n++)
            {
                name = Path.GetFileNameWithoutExtension(path) + "." + n + Path.GetExtension(path);
            }

            File.WriteAllText(
                Path.Combine(info, name + ".trashinfo"),
                string.Format(
                    "[Trash Info]\nPath={0}\nDeletionDate={1}\n",
                    string.Join("/", path.Split('/').Select(Uri.EscapeDataString)),
                    DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)));
            File.Move(path, Path.Combine(files, name));
        }
    }
}
