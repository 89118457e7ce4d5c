/*
 * Runs DarkDownloader's Downloader against a StoreServer that serves a temporary remote folder,
 * and downloads into a separate local folder. Download returns at once, so each test polls
 * IsDownloading, Status and HasFailed through Temp.WaitFor. The cases are a fresh download with
 * progress, resuming a partial file by Range, a server that ignores Range, a local file larger
 * than the remote one, a forced redownload, a cancel, a new download replacing a running one, and
 * a missing file. BlockPauseMs slows the server so that a transfer can be caught midway.
 */
using System.IO;
using System.Linq;
using DarkDownloader;
using Xunit;

public class DownloaderTests
{
    private readonly string remote = Temp.Folder();
    private readonly string local = Temp.Folder();
    /// <summary>
    /// (byte)(i * 7) wraps modulo 256; for example, i = 40 gives 280, stored as 24. The pattern
    /// differs from a zero-filled file at most positions, so a bad resume offset or leftover local
    /// bytes show up in the byte comparison.
    /// </summary>
    private readonly byte[] body = Enumerable.Range(0, 25000).Select(i => (byte)(i * 7)).ToArray();

    private string Run(StoreServer server, bool redownload = false, Downloader downloader = null)
    {
        File.WriteAllBytes(Path.Combine(remote, "file.bin"), body);
        // Unless Partial ran first, the "sub" folder does not exist yet, so the download must
        // create it.
        string destination = Path.Combine(local, "sub", "file.bin");
        downloader = downloader ?? new Downloader();
        downloader.Download(server.Url + "file.bin", destination, redownload);
        // Each caller expects success: no failure, a status starting with "Downloaded " and a file
        // identical to the body.
        Temp.WaitFor(() => !downloader.IsDownloading);
        Assert.False(downloader.HasFailed);
        Assert.StartsWith("Downloaded ", downloader.Status.Status);
        Assert.Equal(body, File.ReadAllBytes(destination));
        return destination;
    }

    /// <summary>
    /// Starts a download that the server sends slowly, and waits for its first bytes on disk.
    /// </summary>
    private Downloader StartSlow(StoreServer server, string name)
    {
        File.WriteAllBytes(Path.Combine(remote, name), body);
        Downloader downloader = new Downloader();
        downloader.Download(server.Url + name, Path.Combine(local, name));
        // Waiting for a non-empty local file ensures the transfer is midway when the caller
        // cancels it or starts another.
        Temp.WaitFor(() => File.Exists(Path.Combine(local, name)) && new FileInfo(Path.Combine(local, name)).Length > 0);
        return downloader;
    }

    /// <summary>
    /// Places bytes at the exact path Run downloads to, as a leftover from an earlier download.
    /// </summary>
    private void Partial(byte[] bytes)
    {
        Directory.CreateDirectory(Path.Combine(local, "sub"));
        File.WriteAllBytes(Path.Combine(local, "sub", "file.bin"), bytes);
    }

    [Fact]
    public void DownloadsNewFileWithProgress()
    {
        using (StoreServer server = new StoreServer(remote) { BlockPauseMs = 60 })
        {
            Downloader downloader = new Downloader();
            File.WriteAllBytes(Path.Combine(remote, "file.bin"), body);
            downloader.Download(server.Url + "file.bin", Path.Combine(local, "file.bin"));
            // A launcher reads the status as soon as the download runs.
            Assert.True(downloader.IsDownloading);
            Assert.NotNull(downloader.Status);
            // The 60 ms pause between blocks keeps the download running long enough for Progress
            // above 0 and the "Downloading : " status to be seen.
            Temp.WaitFor(() => downloader.Status.Progress > 0);
            Assert.StartsWith("Downloading : ", downloader.Status.Status);
            Temp.WaitFor(() => !downloader.IsDownloading);
            Assert.Equal(body, File.ReadAllBytes(Path.Combine(local, "file.bin")));
        }
    }

    [Fact]
    public void ResumesPartialFileWithRange()
    {
        Partial(body.Take(10000).ToArray());
        using (StoreServer server = new StoreServer(remote))
        {
            Run(server);
            // The partial file holds 10000 bytes, so the test expects one request for the range
            // starting at 10000, answered 206.
            Assert.Equal(1, server.Count("206 bytes=10000-"));
        }
    }

    [Fact]
    public void RestartsWhenServerIgnoresRange()
    {
        Partial(body.Take(10000).ToArray());
        using (StoreServer server = new StoreServer(remote) { IgnoreRange = true })
        {
            Run(server);
            // The server answers the ranged request with 200 and the whole body. Run's byte check
            // then proves the downloader rewrote the file from the start instead of appending
            // 25000 bytes to the 10000 it had.
            Assert.Equal(1, server.Count("200 bytes=10000-"));
        }
    }

    [Fact]
    public void ReplacesLocalFileBiggerThanRemote()
    {
        // 30000 zero bytes against a 25000-byte remote file: Run's equality check requires the
        // local file to be replaced and cut to the remote size.
        Partial(new byte[30000]);
        using (StoreServer server = new StoreServer(remote))
        {
            Run(server);
        }
    }

    [Fact]
    public void RedownloadStartsOver()
    {
        Partial(new byte[10000]);
        using (StoreServer server = new StoreServer(remote))
        {
            Run(server, true);
            // With redownload set, the existing 10000-byte file must not lead to any ranged
            // request at all.
            Assert.Equal(0, server.Count("bytes="));
        }
    }

    [Fact]
    public void CancelStopsDownload()
    {
        using (StoreServer server = new StoreServer(remote) { BlockPauseMs = 100 })
        {
            Downloader downloader = StartSlow(server, "file.bin");
            downloader.Cancel();
            Temp.WaitFor(() => !downloader.IsDownloading);
            // A shorter file shows that the transfer stopped before the server sent all 25000
            // bytes.
            Assert.True(new FileInfo(Path.Combine(local, "file.bin")).Length < body.Length);
        }
    }

    [Fact]
    public void NewDownloadReplacesRunningOne()
    {
        using (StoreServer server = new StoreServer(remote) { BlockPauseMs = 1000 })
        {
            Downloader downloader = StartSlow(server, "slow.bin");
            // The aborted download must not end the new one's status while it runs.
            server.BlockPauseMs = 20;
            // Run reuses this downloader for file.bin while slow.bin is still transferring. Run's
            // checks of HasFailed and the "Downloaded " status then apply to the second download.
            Run(server, false, downloader);
        }
    }

    [Fact]
    public void MissingFileFails()
    {
        using (StoreServer server = new StoreServer(remote))
        {
            Downloader downloader = new Downloader();
            downloader.Download(server.Url + "missing.bin", Path.Combine(local, "missing.bin"));
            Temp.WaitFor(() => !downloader.IsDownloading);
            // The server has no missing.bin, so the download must end failed, with a "Failed to
            // download" status.
            Assert.True(downloader.HasFailed);
            Assert.StartsWith("Failed to download", downloader.Status.Status);
        }
    }
}
