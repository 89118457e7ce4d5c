/*
 * Gives each test a unique folder under the system temp path and writes text files whose names may
 * include subfolders. It also polls a condition every 10 ms until the condition holds or a
 * deadline passes.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// A fresh folder per test, and waiting on a condition that another thread makes true.
/// </summary>
public static class Temp
{
    public static string Folder()
    {
        string path = Path.Combine(Path.GetTempPath(), "motion-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string Write(string folder, string name, string text)
    {
        string path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    public static void WaitFor(Func<bool> condition, int milliseconds = 30000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
        while (!condition())
        {
            // A failed Assert ends the test with "timed out" instead of letting it wait forever.
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(10);
        }
    }
}
