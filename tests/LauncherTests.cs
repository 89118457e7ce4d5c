/*
 * These tests run DarkLauncher against a StoreServer that serves a Store folder built in each
 * test, installing into the temporary folder local. Run starts a launcher, polls until it has left
 * None and Running, and checks the state it ended in. server.Count counts logged requests that
 * contain the given text, a path optionally followed by its status code. That count is how the
 * tests tell full downloads, patches, retries and resumed transfers apart.
 */
using System;
using System.Diagnostics;
using System.IO;
using DarkLauncher;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// A new instance per test gives each test its own store and install folder.
    /// </summary>
    private readonly Store store = new Store();
    private readonly string local = Temp.Folder();

    private DarkLauncher.DarkLauncher Run(StoreServer server, State expected, bool redownload = false, bool repair = false)
    {
        DarkLauncher.DarkLauncher launcher = new DarkLauncher.DarkLauncher(server.Url, local);
        launcher.Run(redownload, repair);
        // Any state other than None and Running ends the wait, such as Succeed, Failed or
        // Canceled.
        Temp.WaitFor(() => launcher.CurrentState != State.None && launcher.CurrentState != State.Running);
        Assert.Equal(expected, launcher.CurrentState);
        return launcher;
    }

    private string Local(string name)
    {
        return File.ReadAllText(Path.Combine(local, name));
    }

    [Fact]
    public void EmptyFolderGetsCurrentVersion()
    {
        // With nothing installed, only the newest version is fetched from current and no patch is
        // requested. Each installed file gets a version file under .patcher/versions naming v2.
        store.Add("v1", "app.txt", "one", "data/a.txt", "a1");
        store.Add("v2", "app.txt", "two", "data/a.txt", "a2", "data/b.txt", "b2");
        using (StoreServer server = new StoreServer(store.Root))
        {
            DarkLauncher.DarkLauncher launcher = Run(server, State.Succeed);
            Assert.Equal("two", Local("app.txt"));
            Assert.Equal("a2", Local("data/a.txt"));
            Assert.Equal("b2", Local("data/b.txt"));
            Assert.Equal("v2", Local(".patcher/versions/data/b.txt.version"));
            Assert.Equal("v2", launcher.GetGlobalVersion());
            Assert.Equal(1.0f, launcher.Progress);
            Assert.Equal(0, server.Count("/patches/"));
        }
    }

    [Fact]
    public void OlderFolderIsPatchedVersionAfterVersion()
    {
        store.Add("v1", "app.txt", "version one of the program");
        using (StoreServer server = new StoreServer(store.Root))
        {
            // This first run fetches current at v1. The update to v3 then goes through the v1 and
            // v2 patches in turn, so current is not fetched again and its two counted requests are
            // the first run's.
            Run(server, State.Succeed);
            store.Add("v2", "app.txt", "version two of the program");
            store.Add("v3", "app.txt", "version three of the program");
            DarkLauncher.DarkLauncher launcher = Run(server, State.Succeed);
            Assert.Equal("v3", launcher.GetGlobalVersion());
            Assert.Equal("version three of the program", Local("app.txt"));
            // Each download asks twice: once for the size, once for the body.
            Assert.Equal(2, server.Count("/patches/v1/app.txt 200"));
            Assert.Equal(2, server.Count("/patches/v2/app.txt 200"));
            Assert.Equal(2, server.Count("/current/app.txt 200"));

            // The same launcher run again after a new version is out; its state is Running by the
            // time it asks for the required list.
            store.Add("v4", "app.txt", "version four of the program");
            launcher.Run();
            // Three runs in all, each asking for the required list twice, make six.
            Temp.WaitFor(() => server.Count("/required_files.txt") == 6 && launcher.CurrentState != State.Running);
            Assert.Equal("v4", launcher.GetGlobalVersion());
            Assert.Equal("version four of the program", Local("app.txt"));
        }
    }

    [Fact]
    public void ProgramWithLauncherEnds()
    {
        // A program whose Main only constructs a launcher aimed at an unreachable port is compiled
        // with mcs and run with mono. The test passes only if that process exits by itself within
        // 20 seconds.
        string folder = Temp.Folder();
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        string program = Temp.Write(folder, "program.cs", "public static class Program { public static void Main() { new DarkLauncher.DarkLauncher(\"http://127.0.0.1:1/\", \"" + local + "\"); } }");
        Process.Start(new ProcessStartInfo("mcs", "-r:" + Path.Combine(bin, "DarkLauncher.dll") + " -out:" + program + ".exe " + program) { UseShellExecute = false }).WaitForExit();
        ProcessStartInfo start = new ProcessStartInfo("mono", program + ".exe") { UseShellExecute = false };
        // MONO_PATH lets the runtime find DarkLauncher.dll in the test output folder.
        start.EnvironmentVariables["MONO_PATH"] = bin;
        using (Process process = Process.Start(start))
        {
            bool ended = process.WaitForExit(20000);
            // A process that has not ended is killed so it does not outlive the test.
            if (!ended) process.Kill();
            Assert.True(ended);
        }
    }

    [Fact]
    public void RepairReplacesBrokenFile()
    {
        store.Add("v1", "app.txt", "good");
        using (StoreServer server = new StoreServer(store.Root))
        {
            Run(server, State.Succeed);
            // A changed local file survives a normal run; only a repair run puts back the stored
            // content.
            File.WriteAllText(Path.Combine(local, "app.txt"), "evil");
            Run(server, State.Succeed);
            Assert.Equal("evil", Local("app.txt"));
            Run(server, State.Succeed, repair: true);
            Assert.Equal("good", Local("app.txt"));
        }
    }

    [Fact]
    public void RedownloadFetchesAllAgain()
    {
        store.Add("v1", "app.txt", "good");
        using (StoreServer server = new StoreServer(store.Root))
        {
            Run(server, State.Succeed);
            Run(server, State.Succeed, redownload: true);
            // Two requests from the first run and two from the redownload make four.
            Assert.Equal(4, server.Count("/current/app.txt 200"));
        }
    }

    [Fact]
    public void CancelKeepsPartialDownloadForNextRun()
    {
        // About 100 KB served with a pause between blocks keeps the transfer going long enough to
        // cancel it partway through the body.
        string big = new string('x', 100000) + "end";
        store.Add("v1", "big.txt", big);
        using (StoreServer server = new StoreServer(store.Root) { BlockPauseMs = 20 })
        {
            DarkLauncher.DarkLauncher launcher = new DarkLauncher.DarkLauncher(server.Url, local);
            launcher.Run();
            // The second 200 for big.txt is the body request, so the download is under way.
            Temp.WaitFor(() => server.Count("/current/big.txt 200") == 2);
            launcher.Cancel();
            Temp.WaitFor(() => launcher.CurrentState != State.Running);
            Assert.Equal(State.Canceled, launcher.CurrentState);
            Assert.False(File.Exists(Path.Combine(local, "big.txt")));
            Assert.False(File.Exists(Path.Combine(local, ".patcher/versions/big.txt.version")));
            // Cancelling leaves no installed file or version but keeps a version file under the
            // download folder. The next run then resumes with a single 206 Partial Content request
            // instead of starting over.
            Assert.True(File.Exists(Path.Combine(local, ".patcher/download/current/big.txt.version")));
            server.BlockPauseMs = 0;
            Run(server, State.Succeed);
            Assert.Equal(big, Local("big.txt"));
            Assert.Equal(1, server.Count("/current/big.txt 206"));
        }
    }

    [Fact]
    public void RequiredFileOutsideLocalFolderFails()
    {
        store.Add("v1", "a.txt", "a");
        File.WriteAllText(Path.Combine(store.Root, "required_files.txt"), "a.txt\n../outside.txt\n");
        // The outside file exists on the server, so the failure comes from the launcher refusing
        // the path, not from a missing file; an absolute path fails as well.
        Temp.Write(store.Root, "current/../outside.txt", "x");
        using (StoreServer server = new StoreServer(store.Root))
        {
            Run(server, State.Failed);
            Assert.False(File.Exists(Path.Combine(local, "../outside.txt")));
            File.WriteAllText(Path.Combine(store.Root, "required_files.txt"), "/tmp/outside.txt\n");
            Run(server, State.Failed);
        }
    }

    [Fact]
    public void FailedDownloadIsTriedFiveTimes()
    {
        using (StoreServer server = new StoreServer(Temp.Folder()))
        {
            DarkLauncher.DarkLauncher launcher = Run(server, State.Failed);
            // An empty store answers 404 for the list: five tries of two requests each make ten,
            // and no version is recorded.
            Assert.Equal(10, server.Count("/required_files.txt 404"));
            Assert.Equal("", launcher.GetGlobalVersion());
        }
    }

    [Fact]
    public void StartExecutableRunsProgram()
    {
        string marker = Path.Combine(local, "started");
        string program = Temp.Write(local, "program.sh", "#!/bin/sh\ntouch '" + marker + "'\n");
        // The script's permissions are widened before the launcher starts it; a path that does not
        // exist makes StartExecutable throw.
        DarkNet20.System.IO.File.SetAllPermissions(program);
        DarkLauncher.DarkLauncher launcher = new DarkLauncher.DarkLauncher("http://127.0.0.1:1/", local);
        launcher.StartExecutable(program);
        Temp.WaitFor(() => File.Exists(marker));
        Assert.Throws<System.Exception>(() => launcher.StartExecutable(Path.Combine(local, "missing")));
    }
}
