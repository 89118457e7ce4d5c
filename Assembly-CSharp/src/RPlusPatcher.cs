/*
 * Runs the launcher that installs or repairs the application in the folder three levels above the
 * helper's application path, and starts it as soon as the component awakes. Each frame, OnUpdate
 * first turns launcher state changes into the onSuccess, onFail, onCancel or onRun callbacks. It
 * then copies status, progress and state text into the shared PatchInfo for display. Play starts
 * the installed executable and closes this program, falling back to a repair run if that launch
 * throws; Refair, Redownload and Stop restart or cancel the launcher and clear Succeed.
 */
using DarkLauncher;
using System;
using System.IO;

/// <summary>
/// Holds a snapshot of launcher progress and version data; RPlusPatcher overwrites the path,
/// status, progress and state fields each frame.
/// </summary>
public class PatchInfo
{
    public string patchPath;
    public string patchStatus;
    public float patchProgress;

    public string downloadStatus;
    public float downloadProgress;

    public string currentState;

    public string globalVersion;
    public string releaseNote;
}

public class RPlusPatcher : SingletonBase<RPlusPatcher>
{
    private const string applicationWebPath = "http://updates.example/r+motion_platform/windows/";
    private const string applicationName = "R+Motion.exe";
    private const string applicationFolder = @"../../..";

    private DarkLauncher.DarkLauncher launcher;
    public bool Succeed
    {
        get;
        private set;
    }
    /// <summary>
    /// True once the version and release notes have been loaded for the current success; any
    /// non-success state resets it so that the next success reloads them.
    /// </summary>
    private bool currentVersionUpdated;
    private State previousState;

    public PatchInfo info = new PatchInfo();

    public Action onSuccess;
    public Action onFail;
    public Action onCancel;
    public Action onRun;

    protected override void OnAwake()
    {
        base.OnAwake();
        DarkPatcherHelper.SetupPatcher();
        launcher = new DarkLauncher.DarkLauncher(applicationWebPath, DarkPatcherHelper.ApplicationPath(applicationFolder));
        RunPatcher();
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();
        _UpdateLauncherState();

        info.patchPath = DarkPatcherHelper.ApplicationPath(applicationFolder);
        info.patchStatus = launcher.Status;
        info.patchProgress = launcher.Progress;

        info.downloadStatus = launcher.DownloadStatus;
        info.downloadProgress = launcher.DownloadProgress;

        info.currentState = launcher.CurrentState.ToString();
    }

    protected override void OnDestroy()
    {
        launcher.Cancel();
    }

    void _UpdateLauncherState()
    {
        // Only transitions act, so each callback fires once per state change rather than every
        // frame; previousState starts at the enum's default value.
        if (launcher.CurrentState != previousState)
        {

            if (launcher.CurrentState == State.Succeed)
            {
                Succeed = true;

                if (!currentVersionUpdated)
                {
                    info.globalVersion = launcher.GetGlobalVersion();
                    try
                    {
                        // Any read failure, such as a missing file, leaves a fallback note instead
                        // of an exception.
                        info.releaseNote = System.IO.File.ReadAllText(info.patchPath + "/ReleaseNotes.txt");
                    }
                    catch(Exception)
                    {
                        info.releaseNote = "There is no update at all.";
                    }
                    currentVersionUpdated = true;
                }

                if (onSuccess != null)
                {
                    onSuccess();
                }
            }
            else
            {
                Succeed = false;

                switch (launcher.CurrentState)
                {
                    case State.Failed:
                        {
                            if (onFail != null)
                            {
                                onFail();
                            }
                        }
                        break;

                    case State.Canceled:
                        {
                            if (onCancel != null)
                            {
                                onCancel();
                            }
                        }
                        break;

                    case State.Running:
                        {
                            if (onRun != null)
                            {
                                onRun();
                            }
                        }
                        break;

                    default:
                        break;
                }

                currentVersionUpdated = false;

            }

            previousState = launcher.CurrentState;
            
        }
    }

    public void RunPatcher()
    {
        // Records the installed version before the run; after a success it is read again from the
        // launcher.
        info.globalVersion = launcher.GetGlobalVersion();
        UnityEngine.Debug.Log(info.globalVersion);
        launcher.Run(redownload: false, repair: false);
    }

    public void Play()
    {
        try
        {
            launcher.StartExecutable(DarkPatcherHelper.ApplicationPath(applicationFolder, applicationName));
            GUIMainBase.allowQuitting = true;
            DarkPatcherHelper.CloseLauncher();
        }
        catch(Exception)
        {
            // A failed launch is treated as a broken install and triggers a repair run.
            Refair();
        }
    }

    public void Refair()
    {
        Succeed = false;
        launcher.Run(redownload: false, repair: true);
    }

    public void Close()
    {
        GUIMainBase.allowQuitting = true;
        DarkPatcherHelper.CloseLauncher();
    }


    public void Stop()
    {
        Succeed = false;
        launcher.Cancel();
    }

    public void Redownload()
    {
        Succeed = false;
        launcher.Run(redownload: true, repair: false);
    }
}
