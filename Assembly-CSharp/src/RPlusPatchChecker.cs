/*
 * Checks for a newer application build and asks the user whether to run the patcher. CheckUpdate
 * starts a coroutine that runs a version-only launcher and compares its global version with the
 * installed one. The coroutine writes the outcome into the isDone, isAvailable and message
 * holders, which are the handoff to OnUpdate. OnUpdate then opens either a confirm window, whose
 * OK starts the patcher executable and closes the launcher, or a plain message window. Both
 * launcher objects are built in OnAwake and cancelled on destroy.
 */
using DarkLauncher;
using System.Text;
using System.Collections;

using UnityEngine;

public class RPlusPatchChecker : SingletonBase<RPlusPatchChecker>
{
    private const string applicationWebPath = "http://updates.example/r+motion_platform/windows/";
    private const string patcherName = "R+Motion_Patcher.exe";
    private const string applicationFolder = @"..";

    private const string versionWebPath = "http://updates.example/r+motion_platform/version/";
    private const string checkerFolder = @"Checker";
    private const string patcherFolder = @"Patcher";
    public DarkLauncher.DarkLauncher checker;
    public DarkLauncher.DarkLauncher patcher;

    public CoroutineBool isDone = new CoroutineBool();
    public CoroutineBool isAvailable = new CoroutineBool();

    public CoroutineString message = new CoroutineString();

    protected override void OnAwake()
    {
        base.OnAwake();
        DarkPatcherHelper.SetupPatcher();
        // The checker is paired with the version location and the Checker folder, and the patcher
        // with the application location and the parent folder; only their global versions are
        // compared.
        checker = new DarkLauncher.DarkLauncher(versionWebPath, DarkPatcherHelper.ApplicationPath(checkerFolder));
        patcher = new DarkLauncher.DarkLauncher(applicationWebPath, DarkPatcherHelper.ApplicationPath(applicationFolder));
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();
        if (isDone.data)
        {
            if (isAvailable.data)
            {
                UIConfirmWindow window = GUIMainBase.Instance.confirmWindow;
                window.onCancel = null;
                window.onOK = _StartUpdater;
                window.textViewer.Text = message.data;
                window.Open();
            }
            else
            {
                UIConfirmWindow window = GUIMainBase.Instance.messageWindow;
                window.onCancel = null;
                window.onOK = null;
                window.textViewer.Text = message.data;
                window.Open();
            }

            // Clearing both flags makes the window open once per finished check instead of every
            // frame.
            isDone.data = false;
            isAvailable.data = false;
        }
    }

    protected override void OnDestroy() 
    {
        if (checker != null)
        {
            checker.Cancel();
        }

        if (patcher != null)
        {
            patcher.Cancel();
        }
    }

    IEnumerator _CheckVersion()
    {
        isDone.data = false;
        isAvailable.data = false;
        message.data = string.Empty;

        // Runs without redownload or repair. The loop below treats None like Running, so polling
        // continues each frame until the launcher reaches Succeed or any other state, which counts
        // as failure.
        checker.Run(redownload: false, repair: false);

        yield return new WaitForSeconds(0.2f);

        while (true)
        {
            if (checker.CurrentState == State.Running || checker.CurrentState == State.None)
            {
                yield return null;
            }
            else if (checker.CurrentState == State.Succeed)
            {
                byte[] latestVersion = Encoding.UTF8.GetBytes(checker.GetGlobalVersion());
                byte[] currentVersion = Encoding.UTF8.GetBytes(patcher.GetGlobalVersion());

                string logLatest = string.Empty;
                string logCurrent = string.Empty;

                foreach (byte b in latestVersion) 
                {
                    // Logs each version as comma-separated UTF-8 byte values, e.g. "1.2" gives
                    // 49,46,50, which exposes characters that do not print.
                    logLatest += b + ","; 
                }
                foreach (byte b in currentVersion)
                {
                    logCurrent += b + ",";
                }

                Debug.Log(logLatest);
                Debug.Log(logCurrent);

                Debug.LogWarning("Check is Done. " + checker.GetGlobalVersion() + " => " + patcher.GetGlobalVersion());

                // This is plain string inequality, so any difference, older or newer, is reported
                // as an available update.
                if (checker.GetGlobalVersion() != patcher.GetGlobalVersion())
                {
                    Debug.LogWarning("A newer version of R+ Motion is available. Would you like to update?");
                    message.data = "A newer version of R+ Motion is available. Would you like to update?";
                    isDone.data = true;
                    isAvailable.data = true;
                }
                else
                {
                    Debug.LogWarning("You already have the latest version.");
                    message.data = "You already have the latest version.";
                    isDone.data = true;
                }
                break;
            }
            else
            {
                Debug.LogWarning("Failed to check for updates." + checker.CurrentState);
                message.data = "Failed to check for updates." + checker.CurrentState;
                isDone.data = true;

                break;
            }
        }
    }

    void _StartUpdater()
    {
        checker.StartExecutable(DarkPatcherHelper.ApplicationPath(patcherFolder, patcherName));
        GUIMainBase.allowQuitting = true;
        DarkPatcherHelper.CloseLauncher();
    }

    public void CheckUpdate()
    {
        // A second request while the checker runs is ignored rather than starting another
        // coroutine.
        if (checker.CurrentState == State.Running)
        {
            return;
        }
        else
        {
            StartCoroutine(_CheckVersion());
        }
        
    }
}
