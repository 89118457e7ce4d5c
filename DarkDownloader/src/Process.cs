using System.Diagnostics;

namespace DarkNet20.System.Diagnostics
{
    public static class Process
    {
        /// <summary>
        /// Starts the program at the path itself, not through a shell.
        /// </summary>
        public static void Start(string path)
        {
            ProcessStartInfo info = new ProcessStartInfo(path);
            info.UseShellExecute = false;
            global::System.Diagnostics.Process.Start(info);
        }
    }
}
