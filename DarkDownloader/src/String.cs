/*
 * Forwards to the framework's own null-or-white-space check of the same name.
 */
namespace DarkNet20.System
{
    public static class String
    {
        public static bool IsNullOrWhiteSpace(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}
