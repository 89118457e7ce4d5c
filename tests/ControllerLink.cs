using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

/// <summary>
/// The controller stand-in on the far end of a socat pseudo-terminal linked as /dev/ttyUSB9N, with
/// its settings overridden by key=value arguments; or, given a command, that command there instead.
/// </summary>
public sealed class ControllerLink : IDisposable
{
    private static int next = 90;
    public readonly string Address = "/dev/ttyUSB" + Interlocked.Increment(ref next);
    private readonly Process socat;

    public ControllerLink(params string[] settings)
        : this("mono " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Controller.exe") + " " + Settings(settings), true)
    {
    }

    public ControllerLink(string command, bool wait)
    {
        // A link that an ended socat left behind.
        File.Delete(Address);
        socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + Address + ",raw,echo=0,ignoreeof \"EXEC:" + command + "\"") { UseShellExecute = false });
        Temp.WaitFor(() => File.Exists(Address));
        // The stand-in starts reading once mono has loaded it.
        Thread.Sleep(wait ? 700 : 0);
    }

    /// <summary>
    /// The stand-in's settings file with these lines after its own, which they override.
    /// </summary>
    private static string Settings(string[] settings)
    {
        string file = Path.Combine(Temp.Folder(), "controller.settings");
        File.WriteAllLines(file, File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "controller.settings")).Concat(settings));
        return file;
    }

    public string Entry
    {
        get { return Path.GetFileName(Address) + "\n" + Address; }
    }

    public void Dispose()
    {
        if (!socat.HasExited)
        {
            socat.Kill();
            socat.WaitForExit();
        }
        // A killed socat leaves its link behind.
        File.Delete(Address);
    }
}
