/*
 * Keeps a local folder in line with a remote store by running update jobs on one background worker
 * thread. Run queues a job that fetches the list of required files, then for each file either
 * applies patches one after another from its local version up to the store's version, or downloads
 * the whole current file, and can check size and CRC32 afterwards. Every transfer goes through
 * TryDownload, which retries and watches the cancel flag. CurrentState, Progress and Status are
 * written by the worker so callers can poll them, and Cancel stops the job at its next check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using DarkDiff;
using DarkDownloader;
using DarkLogger;
using DarkNet20.System;
using DarkNet20.System.IO;
using DarkPatcher;
using DarkPath;

namespace DarkLauncher
{
    /// <summary>
    /// Job outcome reported through CurrentState: None until the first job starts, Running while
    /// one is active, then Succeed, Failed or Canceled; Exit is set only when the worker thread is
    /// aborted.
    /// </summary>
    public enum State
    {
        None,
        Running,
        Succeed,
        Failed,
        Canceled,
        Exit
    }

    public class DarkLauncher
    {
        /// <summary>
        /// Thrown only by TryDownload when the cancel flag is set, so that every catch-all handler
        /// can rethrow it unchanged and Run can report Canceled rather than Failed.
        /// </summary>
        private class CancelException : Exception
        {
            public CancelException() { }
        }

        public float Progress { get; private set; }
        public string Status { get; private set; }

        /// <summary>
        /// Reports 1.0 whenever no transfer is in progress, so a caller polling between downloads
        /// sees a full bar rather than a stale value.
        /// </summary>
        public float DownloadProgress 
        {
            get
            {
                if (downloader != null && downloader.IsDownloading)
                {
                    return downloader.Status.Progress;
                }

                return 1.0f;
            }
        }

        public string DownloadStatus 
        {
            get
            {
                if (downloader != null && downloader.IsDownloading)
                {
                    return downloader.Status.Status;
                }

                return "Nothing is being downloaded";
            }
        }

        public State CurrentState { get; private set; }

        private SourcePath sourcePath = null;
        private LocalPath localPath = null;

        private Thread thread = null;

        /// <summary>
        /// Cache for GetCurrentFileVersion; it is not keyed by file, so the first version fetched
        /// in a run is reused for every later file in that run until Run clears the flag.
        /// </summary>
        private bool aquiredWebVersion = false;
        private string webVersion = "";

        /// <summary>
        /// Pending jobs for the worker thread; it is locked both by the worker when it dequeues and
        /// by Run when it clears and enqueues.
        /// </summary>
        private Queue<Func> actions = new Queue<Func>();
        private Downloader downloader = new Downloader();

        /// <summary>
        /// Set by Cancel and read by Run and TryDownload; the worker clears it each time it looks
        /// at the queue.
        /// </summary>
        private bool isCanceled = false;

        public DarkLauncher(string source, string local)
        {
            DebugLogger.SeparateRegion("Initialization");
            DebugLogger.Log("Initialized with source : " + source + " , local : " + local + ".");
            CurrentState = State.None;
            sourcePath = new SourcePath(source);
            localPath = new LocalPath(local);

            // The worker polls the queue every 10 ms and runs one job at a time, so jobs never
            // overlap and a job's exceptions are expected to be caught inside the job itself.
            thread = new Thread(new ThreadStart(() => 
            {
                try
                {
                    while (true)
                    {
                        Func action = null;

                        // Run changes the queue under the same lock. The flag is cleared in the same
                        // step as the dequeue, so the cancel that Run sends to the run before never
                        // stops the run it queues.
                        lock (actions)
                        {
                            isCanceled = false;

                            if (actions.Count > 0)
                                action = actions.Dequeue();
                        }

                        if (action != null)
                            action();
                        else
                            Thread.Sleep(10);
                    }
                }
                catch (ThreadAbortException)
                {
                    // Reached when the finalizer aborts the thread; the abort ends the endless
                    // loop.
                    CurrentState = State.Exit;
                }
            }));

            // A background thread lets the process end although the running thread keeps this
            // launcher, and so its finalizer, from being collected.
            thread.IsBackground = true;
            thread.Start();
            DebugLogger.Log("Thread has been started.");
        }

        /// <summary>
        /// Stops the worker when the launcher is finalized, which ends any job it is running.
        /// </summary>
        ~DarkLauncher()
        {
            DebugLogger.SeparateRegion("Closing");
            DebugLogger.Log("Closing patcher. Aborting thread.");
            thread.Abort();
            DebugLogger.Log("Thread aborted.");
        }

        /// <summary>
        /// Only raises the flag; the running job notices it inside TryDownload or after finishing
        /// the current file, so the state becomes Canceled some time after this returns.
        /// </summary>
        public void Cancel()
        {
            DebugLogger.Log("Patcher has been canceled.");
            isCanceled = true;
        }

        /// <summary>
        /// Any start failure is logged and replaced by a new exception carrying just the path, so
        /// the caller sees the path but not the original cause.
        /// </summary>
        public void StartExecutable(string exePath)
        {
            DebugLogger.Log("Starting executable : " + exePath + ".");

            try
            {
                DarkNet20.System.Diagnostics.Process.Start(exePath);
                DebugLogger.Log("Executable started.");
            }
            catch (Exception e)
            {
                DebugLogger.Exception(e);
                throw new Exception("Failed to start application located at path : " + exePath);
            }
        }

        /// <summary>
        /// Cancel stops a job already running at its next check, and clearing the queue drops a
        /// queued job that has not started, so only the job enqueued here runs next.
        /// </summary>
        public void Run(bool redownload = false, bool repair = false)
        {
            DebugLogger.Log("Adding run operation to queue.");
            // This flag does not stop the job queued below, because the worker clears it when it
            // dequeues.
            Cancel();
            lock (actions) actions.Clear();
            lock (actions) actions.Enqueue(() => 
            {
                try
                {
                    DebugLogger.SeparateRegion("Running with redownload : " + redownload + " , repair : " + repair + ".");
                    CurrentState = State.Running;
                    // Each run asks the store for its current version again.
                    aquiredWebVersion = false;

                    int i = 0;
                    int amount = 0;

                    // The out value is set before the loop begins because GetRequiredFiles
                    // downloads the list eagerly and only the filtering is lazy.
                    foreach (var file in GetRequiredFiles(out amount))
                    {
                        DebugLogger.SeparateRegion("Processing " + file + ".");
                        // Empty lines count in amount but are never yielded, so a list text of
                        // "a\nb\n" gives amount 3 and the statuses "(1/3)" and "(2/3)", after
                        // which the final assignment jumps to 1.0.
                        Progress = (float)i / amount;
                        Status = "Processing " + file + " (" + (i + 1).ToString() + "/" + amount.ToString() + ")";

                        string localFile = localPath.File(file);
                        string localFileVersion = localPath.FileVersion(file);

                        // Deleting both the file and its version marker forces the branch below to
                        // take the full download path.
                        if (redownload)
                        {
                            DebugLogger.Log("Deleting old files.");
                            DarkNet20.System.IO.File.Delete(localFile);
                            DarkNet20.System.IO.File.Delete(localFileVersion);
                        }

                        DebugLogger.Log("Checking file status.");

                        // A file is patched only when both it and its version marker exist; a file
                        // missing either one is downloaded whole.
                        if (System.IO.File.Exists(localFile) && System.IO.File.Exists(localFileVersion))
                        {
                            DebugLogger.Log("Patching file.");

                            try
                            {
                                PatchFile(file);
                            }
                            catch (CancelException e)
                            {
                                // Rethrown before the general handler so a cancel during patching
                                // is never mistaken for a patch failure and never triggers the
                                // repair fallback.
                                throw e;
                            }
                            catch (Exception e)
                            {
                                // With repair on, a failed patch chain falls back to downloading
                                // the whole current file; without it the failure ends the job as
                                // Failed.
                                if (repair)
                                {
                                    CurrentFile(file);
                                }
                                else
                                {
                                    throw e;
                                }
                            }
                        }
                        else
                        {
                            DebugLogger.Log("Download current version of file.");
                            CurrentFile(file);
                        }

                        if (repair)
                        {
                            DebugLogger.Log("Repairing.");

                            // The length is compared as text with the downloaded size file, so the
                            // size text must be exactly the decimal byte count; a mismatch in size
                            // or CRC32 replaces the file with a fresh full download.
                            if (new FileInfo(localFile).Length.ToString() != GetCurrentFileSize(file) ||
                                !Crc32.Compare(GetCurrentFileCrc32(file), localFile))
                            {
                                DebugLogger.Log("Deleting old files because of broken data.");
                                DarkNet20.System.IO.File.Delete(localFile);
                                DarkNet20.System.IO.File.Delete(localFileVersion);

                                DebugLogger.Log("Downloading current version of file.");
                                CurrentFile(file);
                            }
                        }

                        DebugLogger.Log("Setting all permissions.");
                        DarkNet20.System.IO.File.SetAllPermissions(localFile);

                        i++;

                        // Cancel is checked only after a file is finished, so a cancel raised
                        // while no transfer is running still lets the current file complete.
                        if (isCanceled)
                        {
                            DebugLogger.Log("Patcher canceled - returning.");
                            CurrentState = State.Canceled;
                            return;
                        }
                    }

                    // Covers an empty required-file list, where the loop body never runs its own
                    // check.
                    if (isCanceled)
                    {
                        DebugLogger.Log("Patcher canceled - returning.");
                        CurrentState = State.Canceled;
                        return;
                    }

                    DebugLogger.Log("Patcher succeed.");
                    Status = "Ready!";
                    Progress = 1.0f;
                    CurrentState = State.Succeed;
                }
                catch (CancelException)
                {
                    // Cancellation raised inside TryDownload arrives here through every helper's
                    // rethrow.
                    CurrentState = State.Canceled;
                }
                catch (Exception e)
                {
                    CurrentState = State.Failed;
                    DebugLogger.Exception(e);
                    DebugLogger.Error("Failed to run patcher with source : " + sourcePath.Source + " and local path : " + localPath.Local);
                }
            });
        }

        /// <summary>
        /// Returns an empty string both when the global version file is missing and when reading it
        /// fails; the error is only logged.
        /// </summary>
        public string GetGlobalVersion()
        {
            try
            {
                if (System.IO.File.Exists(localPath.GlobalVersion()))
                {
                    return System.IO.File.ReadAllText(localPath.GlobalVersion());
                }

                DebugLogger.Log("Failed to obtain global version.");
                return "";
            }
            catch (Exception e)
            {
                DebugLogger.Exception(e);
                return "";
            }
        }

        /// <summary>
        /// Downloads the size text into a fixed scratch file in the download folder, overwritten on
        /// each call, and returns its content unchanged.
        /// </summary>
        private string GetCurrentFileSize(string file)
        {
            try
            {
                string requiredPath = DarkPath.DarkPath.ToWebPath(sourcePath.CurrentFileSize(file));
                string downloadPathRequired = DarkPath.DarkPath.CombinePath(
                    localPath.DownloadFolder(), 
                    "__GetCurrentFileSize__");

                TryDownload(requiredPath, downloadPathRequired, true);

                return System.IO.File.ReadAllText(downloadPathRequired);
            }
            catch (CancelException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                DebugLogger.Exception(e);
                throw new Exception("Failed to get size for file " + file);
            }
        }

        /// <summary>
        /// Same scratch-file pattern as GetCurrentFileSize, but for the CRC32 text that Run passes
        /// to Crc32.Compare.
        /// </summary>
        private string GetCurrentFileCrc32(string file)
        {
            try
            {
                string requiredPath = DarkPath.DarkPath.ToWebPath(sourcePath.CurrentFileCrc32(file));
                string downloadPathRequired = DarkPath.DarkPath.CombinePath(
                    localPath.DownloadFolder(),
                    "__GetCurrentFileCrc32__");

                TryDownload(requiredPath, downloadPathRequired, true);

                return System.IO.File.ReadAllText(downloadPathRequired);
            }
            catch (CancelException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                DebugLogger.Exception(e);
                throw new Exception("Failed to get CRC32 for file " + file);
            }
        }

        /// <summary>
        /// Only the first call in a run downloads; later calls return the cached webVersion
        /// whatever file they are given.
        /// </summary>
        private string GetCurrentFileVersion(string file)
        {
            try
            {
                if (!aquiredWebVersion)
                {
                    string currentFileVersionPath = DarkPath.DarkPath.ToWebPath(sourcePath.CurrentFileVersion(file));
                    string downloadPathRequired = DarkPath.DarkPath.CombinePath(
                        localPath.DownloadFolder(),
                        "__GetCurrentFileVersion__");

                    TryDownload(currentFileVersionPath, downloadPathRequired, true);

                    webVersion = System.IO.File.ReadAllText(downloadPathRequired);
                    aquiredWebVersion = true;
                }

                return webVersion;
            }
            catch (CancelException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                DebugLogger.Exception(e);
                throw new Exception("Failed to get current file version for " + file);
            }
        }

        /// <summary>
        /// The download and the count happen here, outside the iterator, because an iterator method
        /// cannot take out parameters and would delay the download until enumeration.
        /// </summary>
        private IEnumerable<string> GetRequiredFiles(out int amount)
        {
            amount = 0;
            string[] files = null;

            try
            {
                string requiredPath = DarkPath.DarkPath.ToWebPath(sourcePath.RequiredFiles());
                string downloadPathRequired = DarkPath.DarkPath.CombinePath(
                    localPath.DownloadFolder(), 
                    "__GetRequiredFiles__");

                TryDownload(requiredPath, downloadPathRequired, true);

                // Splitting on newline alone leaves a carriage return at the end of each name when
                // the list uses CRLF line breaks; empty entries are filtered later.
                files = System.IO.File.ReadAllText(downloadPathRequired).Split('\n');
                amount = files.Length;
            }
            catch (CancelException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                DebugLogger.Exception(e);
                throw new Exception("Failed to get required files.");
            }

            return _GetRequiredFiles(files);
        }

        /// <summary>
        /// Skips empty entries and throws on the first name that fails IsRelativeFileName, so a bad
        /// name ends the run only when enumeration reaches it.
        /// </summary>
        private IEnumerable<string> _GetRequiredFiles(string[] files)
        {
            if (files == null)
                throw new Exception("Failed to get required files.");

            foreach (var file in files)
            {
                if (string.IsNullOrEmpty(file))
                    continue;

                if (!IsRelativeFileName(file))
                    throw new Exception("Invalid required file name : " + file);

                yield return file;
            }
        }

        /// <summary>
        /// Accepts a name only if it cannot leave the local folder: "/a", "\a" and "C:\a" are
        /// rejected by the first test, and "data/../a" fails because its ".." segment is made only
        /// of dots.
        /// </summary>
        private static bool IsRelativeFileName(string file)
        {
            string name = file.Trim();

            if (name.StartsWith("/") || name.StartsWith("\\") || name.IndexOf(':') >= 0)
                return false;

            foreach (var part in name.Split('/', '\\'))
            {
                string segment = part.Trim();

                // A single "." segment is allowed, but any segment of two or more dots, such as
                // ".." or "...", is rejected.
                if (segment.Length >= 2 && segment.Trim('.').Length == 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Downloads the whole current file into a staging path, then moves the file and its
        /// version marker into place and records the global version.
        /// </summary>
        private void CurrentFile(string file)
        {
            try
            {
                string localCurrentFile = localPath.File(file);
                string localCurrentFileVersion = localPath.FileVersion(file);

                string webCurrentFilePath = DarkPath.DarkPath.ToWebPath(sourcePath.CurrentFile(file));
                string webCurrentFileVersion = DarkPath.DarkPath.ToWebPath(sourcePath.CurrentFileVersion(file));

                string downloadLocalCurrentFilePath = localPath.DownloadCurrent(file);
                string checkCurrentizedFile = downloadLocalCurrentFilePath + ".version.check";
                string currentizedFile = downloadLocalCurrentFilePath + ".version";

                // The store's version is fetched first to a .check file so it can be compared with
                // the version recorded for any earlier partial download.
                TryDownload(webCurrentFileVersion, checkCurrentizedFile, true);

                // A staged partial download is kept only when its recorded version matches the one
                // just fetched; otherwise it is deleted so the following download, made with
                // redownload set to false, cannot build on data from another version.
                if (!System.IO.File.Exists(currentizedFile) ||
                    System.IO.File.ReadAllText(currentizedFile) != System.IO.File.ReadAllText(checkCurrentizedFile))
                {
                    DebugLogger.Log("Deleting progress of previous download.");
                    DarkNet20.System.IO.File.Delete(downloadLocalCurrentFilePath);
                }

                DebugLogger.Log("Marking download with version.");
                // The checked version becomes the marker for the staged download, ready for the
                // next comparison if this download is interrupted.
                DarkNet20.System.IO.File.Move(checkCurrentizedFile, currentizedFile);

                TryDownload(webCurrentFilePath, downloadLocalCurrentFilePath, false);

                DebugLogger.Log("Moving downloaded file to " + localCurrentFile);
                DarkNet20.System.IO.File.Move(downloadLocalCurrentFilePath, localCurrentFile);

                DebugLogger.Log("Marking file with version.");
                DarkNet20.System.IO.File.Move(currentizedFile, localCurrentFileVersion);

                DebugLogger.Log("Saving global version.");
                // The global version is copied from the per-file marker just moved into place, so
                // it follows the last file processed.
                System.IO.File.WriteAllText(localPath.GlobalVersion(), System.IO.File.ReadAllText(localCurrentFileVersion));
            }
            catch (CancelException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                DebugLogger.Exception(e);
                throw new Exception("Failed to download current " + file);
            }
        }

        /// <summary>
        /// Brings an existing local file up to the store's version by applying one patch per step,
        /// each keyed by the file's current local version.
        /// </summary>
        private void PatchFile(string file)
        {
            try
            {
                string localCurrentFile = localPath.File(file);
                string localCurrentFileVersion = localPath.FileVersion(file);

                string localCurrentFileVersionData = System.IO.File.ReadAllText(localCurrentFileVersion);
                string currentFileVersionData = GetCurrentFileVersion(file);

                // Each step applies the patch published for the local version and reads the new
                // version from that patch's marker; local "3" and store "5" give the patch for 3,
                // a marker saying "4", then the patch for 4 and a marker saying "5", and the loop
                // ends.
                while (currentFileVersionData != localCurrentFileVersionData)
                {
                    DebugLogger.Log("Comparing currentFileVersionData : " + currentFileVersionData + " , localFileVersionData : " + localCurrentFileVersionData + ".");
                    string downloadLocalPatchPath = localPath.DownloadFilePatch(localCurrentFileVersionData, file);
                    string downloadLocalPatchPathDiffInfo = downloadLocalPatchPath + ".diffinfo";
                    string downloadLocalPatchPathVersion = downloadLocalPatchPath + ".version";
                    string checkLocalPatchPathVersion = downloadLocalPatchPath + ".version.check";

                    string webLocalPatchPath = DarkPath.DarkPath.ToWebPath(sourcePath.PatchFile(localCurrentFileVersionData, file));
                    string webLocalPatchDiffPathInfo = webLocalPatchPath + ".diffinfo";
                    string webLocalPatchPathVersion = DarkPath.DarkPath.ToWebPath(sourcePath.PatchFileVersion(localCurrentFileVersionData, file));

                    // As in CurrentFile, a staged patch and its diff info are deleted when their
                    // recorded version differs from the one just fetched.
                    TryDownload(webLocalPatchPathVersion, checkLocalPatchPathVersion, true);

                    if (!System.IO.File.Exists(downloadLocalPatchPathVersion) ||
                        System.IO.File.ReadAllText(downloadLocalPatchPathVersion) != System.IO.File.ReadAllText(checkLocalPatchPathVersion))
                    {
                        DebugLogger.Log("Deleting progress of previous download.");
                        DarkNet20.System.IO.File.Delete(downloadLocalPatchPath);
                        DarkNet20.System.IO.File.Delete(downloadLocalPatchPathDiffInfo);
                    }

                    DebugLogger.Log("Marking download with version.");
                    DarkNet20.System.IO.File.Move(checkLocalPatchPathVersion, downloadLocalPatchPathVersion);

                    TryDownload(webLocalPatchDiffPathInfo, downloadLocalPatchPathDiffInfo, true);
                    TryDownload(webLocalPatchPath, downloadLocalPatchPath, false);

                    string localPatchedPath = localCurrentFile + ".patched";

                    DebugLogger.Log("Patching file.");
                    // The patch writes to a separate .patched file, so a failed patch leaves the
                    // current local file untouched before the exception.
                    if (!DiffPatcher.Patch(
                        localCurrentFile,
                        downloadLocalPatchPath,
                        localPatchedPath
                    ))
                        throw new Exception("Failed to apply patch " + downloadLocalPatchPath + ".");

                    DebugLogger.Log("Moving patched file.");
                    DarkNet20.System.IO.File.Move(localPatchedPath, localCurrentFile);

                    DebugLogger.Log("Marking file with version.");
                    // The marker is moved only after the patched file is in place, so the version
                    // on disk never claims a patch that was not applied.
                    DarkNet20.System.IO.File.Move(downloadLocalPatchPathVersion, localCurrentFileVersion);

                    DebugLogger.Log("Obtaining version of patched file.");
                    localCurrentFileVersionData = System.IO.File.ReadAllText(localCurrentFileVersion);
                }

                DebugLogger.Log("Saving global version.");
                // Written once after the loop with the version the file has reached, which equals
                // the store's version when the loop ends normally.
                System.IO.File.WriteAllText(localPath.GlobalVersion(), localCurrentFileVersionData);
            }
            catch (CancelException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                DebugLogger.Exception(e);
                throw new Exception("Failed to patch file " + file + ".");
            }
        }

        /// <summary>
        /// Makes up to five attempts, waiting 500 ms after each failed one, and turns a raised
        /// cancel flag into CancelException at any point.
        /// </summary>
        private void TryDownload(string webpath, string localpath, bool redownload)
        {
            for (int i = 0; i < 5; i++)
            {
                DebugLogger.Log(i + " attempt for download " + webpath + " to " + localpath);
                downloader.Download(webpath, localpath, redownload);

                // Spins without sleeping while the transfer runs so that a cancel is passed to the
                // downloader as soon as the flag is seen.
                while (downloader.IsDownloading)
                {
                    if (isCanceled)
                    {
                        downloader.Cancel();
                    }
                }

                // Checked before the failure test so a download ended by Cancel is reported as
                // cancellation, not as a failed attempt to retry.
                if (isCanceled)
                    throw new CancelException();

                if (!downloader.HasFailed)
                    return;

                Thread.Sleep(500);
            }

            // After five failed attempts, the flag decides whether the caller sees cancellation or
            // a plain download failure.
            if (!isCanceled)
                throw new Exception("Download has failed.");
            else
                throw new CancelException();
        }

        /// <summary>
        /// Parameterless job type held in the queue; this nested name is used instead of the
        /// framework's generic Func.
        /// </summary>
        private delegate void Func();
    }
}
