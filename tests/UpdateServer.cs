/*
 * Builds a served tree for update tests. Two Stores are linked by symlinks into a shared folder, a
 * free loopback port is chosen, and a script serves the root on that port. Every web request made
 * through the default proxy then goes to that port. Dispose runs the same script with "stop", and
 * the proxy setting stays in place after that.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// The update host "updates.example" as the README serves it: nginx on 127.0.0.1 (started with
/// examples/serve-store.sh) reached through the proxy setting, with
/// r+motion_platform/windows and r+motion_platform/version linked to two stores.
/// </summary>
public sealed class UpdateServer : IDisposable
{
    public readonly Store Program = new Store();
    public readonly Store Version = new Store();
    private readonly string root = Temp.Folder();
    private readonly string port;

    public UpdateServer()
    {
        Directory.CreateDirectory(Path.Combine(root, "r+motion_platform"));
        Link(Program, "windows");
        Link(Version, "version");
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
        probe.Stop();
        Script("");
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port, true);
    }

    private void Link(Store store, string name)
    {
        Directory.CreateDirectory(store.Root);
        // The store folder is created first so that the symlink points at an existing folder.
        Process.Start("ln", "-s " + store.Root + " " + Path.Combine(root, "r+motion_platform", name)).WaitForExit();
    }

    private void Script(string stop)
    {
        // Walks up from the test binaries until it finds a folder that holds the script, and runs
        // the script from there with root, port and the stop argument.
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "examples/serve-store.sh"))) folder = Path.GetDirectoryName(folder);
        Process process = Process.Start(new ProcessStartInfo("bash", "examples/serve-store.sh " + root + " " + port + " " + stop) { WorkingDirectory = folder, UseShellExecute = false });
        process.WaitForExit();
    }

    public void Dispose()
    {
        Script("stop");
    }
}
