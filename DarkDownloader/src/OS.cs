/*
 * Maps the runtime's reported platform to the three that the patcher tells apart.
 */
namespace DarkNet20.System
{
    public static class OS
    {
        public static PlatformID Platform
        {
            get
            {
                switch (global::System.Environment.OSVersion.Platform)
                {
                    case global::System.PlatformID.MacOSX:
                        return PlatformID.MacOSX;
                    case global::System.PlatformID.Unix:
                        // Mono reports macOS as Unix as well; only macOS has this folder.
                        return global::System.IO.Directory.Exists("/System/Library/CoreServices") ? PlatformID.MacOSX : PlatformID.Linux;
                    // Any other value, including every Windows variant and Xbox, counts as
                    // Windows.
                    default:
                        return PlatformID.Windows;
                }
            }
        }
    }
}
