/*
 * The three systems that OS.Platform tells apart; File.SetAllPermissions skips Windows.
 */
namespace DarkNet20.System
{
    public enum PlatformID
    {
        Windows,
        Linux,
        MacOSX
    }
}
