using System.IO;

namespace DarkPath
{
    /// <summary>
    /// Path text helpers. A path may come with either separator; ToPath gives it this system's one,
    /// and ToWebPath the one of a URL.
    /// </summary>
    public static class DarkPath
    {
        public static string ToPath(this string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        public static string ToWebPath(string path)
        {
            return path.Replace('\\', '/');
        }

        public static string CombinePath(string first, string second)
        {
            return Path.Combine(first.ToPath(), second.ToPath());
        }

        public static string GetDirectoryPath(string path)
        {
            return Path.GetDirectoryName(path.ToPath());
        }

        /// <summary>
        /// A relative path that can be added to any folder or URL: forward slashes, none in front.
        /// </summary>
        public static string ToAdditivePath(string path)
        {
            return path.Replace('\\', '/').TrimStart('/');
        }
    }
}
