using System.Runtime.InteropServices;

namespace DarkNet20.System.IO
{
    /// <summary>
    /// File operations that tolerate what the patcher meets on the way: a missing file to delete, a
    /// destination that already exists or whose folder does not exist yet.
    /// </summary>
    public static class File
    {
        public static void Delete(string path)
        {
            if (global::System.IO.File.Exists(path))
            {
                global::System.IO.File.Delete(path);
            }
        }

        /// <summary>
        /// Replaces the destination, and makes its folder when it is missing.
        /// </summary>
        public static void Move(string source, string destination)
        {
            Delete(destination);
            Directory.Create(global::System.IO.Path.GetDirectoryName(destination));
            global::System.IO.File.Move(source, destination);
        }

        /// <summary>
        /// Replaces the destination, and makes its folder when it is missing.
        /// </summary>
        public static void Copy(string source, string destination)
        {
            Directory.Create(global::System.IO.Path.GetDirectoryName(destination));
            global::System.IO.File.Copy(source, destination, true);
        }

        /// <summary>
        /// Lets everyone read, write and run the file (rwxrwxrwx). Windows needs no such mark to run
        /// a file, so nothing is done there.
        /// </summary>
        public static void SetAllPermissions(string path)
        {
            if (OS.Platform != PlatformID.Windows)
            {
                chmod(path, 0x1FF);
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);
    }
}
