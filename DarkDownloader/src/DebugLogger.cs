using System;

namespace DarkLogger
{
    /// <summary>
    /// Log of the patcher libraries. Every line goes to the standard error stream, so a host can
    /// keep it apart from what it prints itself.
    /// </summary>
    public static class DebugLogger
    {
        public static void SeparateRegion(string name)
        {
            Write("==== " + name + " ====");
        }

        public static void Log(string message)
        {
            Write(message);
        }

        public static void Warning(string message)
        {
            Write("Warning : " + message);
        }

        public static void Error(string message)
        {
            Write("Error : " + message);
        }

        public static void Exception(Exception e)
        {
            Write("Exception : " + e);
        }

        private static void Write(string line)
        {
            try
            {
                Console.Error.WriteLine("[DarkLogger] " + line);
            }
            catch (System.Exception)
            {
                // Finalizers log while the process ends, after the runtime has closed the stream.
            }
        }
    }
}
