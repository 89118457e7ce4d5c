/*
 * Wraps the framework's folder calls so that creating, deleting and copying whole trees pass over
 * cases that would throw; File.Move and File.Copy use Create for a destination's folder.
 */
namespace DarkNet20.System.IO
{
    /// <summary>
    /// Folder operations on whole trees; a folder that already exists, or is already gone, is no
    /// error.
    /// </summary>
    public static class Directory
    {
        public static void Create(string path)
        {
            // A bare file name has an empty folder name, which CreateDirectory would refuse.
            if (!string.IsNullOrEmpty(path))
            {
                global::System.IO.Directory.CreateDirectory(path);
            }
        }

        public static void Delete(string path)
        {
            if (global::System.IO.Directory.Exists(path))
            {
                global::System.IO.Directory.Delete(path, true);
            }
        }

        public static void Copy(string source, string destination)
        {
            // Files overwrite same-named ones, then each subfolder recurses; files already at the
            // destination stay.
            Create(destination);

            foreach (string file in global::System.IO.Directory.GetFiles(source))
            {
                global::System.IO.File.Copy(file, global::System.IO.Path.Combine(destination, global::System.IO.Path.GetFileName(file)), true);
            }

            foreach (string folder in global::System.IO.Directory.GetDirectories(source))
            {
                Copy(folder, global::System.IO.Path.Combine(destination, global::System.IO.Path.GetFileName(folder)));
            }
        }
    }
}
