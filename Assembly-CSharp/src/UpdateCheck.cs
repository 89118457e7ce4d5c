/*
 * Drives an external updater program stored in the application's startup folder. CheckUpdate runs
 * it hidden in check-only mode, waits for it to exit and stores the exit code as the UpdateState.
 * ExcuteUpdate then launches it normally and quits this application. It does so only when the
 * stored state says an update is available, so CheckUpdate must run first.
 */
using System;
using UnityEngine;
using System.IO;

using Process = System.Diagnostics.Process;
using ProcessWindowStyle = System.Diagnostics.ProcessWindowStyle;

using Env = System.Environment;
using App = System.Windows.Forms.Application;

public class UpdateCheck : SingletonBase<UpdateCheck>
{
    public enum UpdateCondition
    {
        NoUpdate = 0,
        Error = 1,
        UpdateAvailable = 2,
        NotExistUpdator = 3,
    }

    public static string _updatorName = "wyUpdate.exe";
    private UpdateCondition _updateState = UpdateCondition.NoUpdate;
    public UpdateCondition UpdateState
    {
        get
        {
            return _updateState;
        }
    }

    public static string FullPath
    {

        get
        {
            return Path.Combine(App.StartupPath, _updatorName);
        }
    }

    public void CheckUpdate()
    {
        if (!File.Exists(FullPath))
        {
            Debug.LogWarning("Update file is missing.");
            _updateState = UpdateCondition.NotExistUpdator;
            return;
        }

        try
        {
            using (Process p = new Process())
            {
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.Verb = "runas";
                p.StartInfo.UseShellExecute = false;

                p.StartInfo.FileName = FullPath;
                p.StartInfo.Arguments = "/quickcheck /justcheck /noerr";
                p.EnableRaisingEvents = true;
                p.Start();
                // Blocks the calling thread until the updater exits, so on the main thread the
                // application stalls during the check.
                p.WaitForExit();

                int exitCode = p.ExitCode;

                Debug.Log("ExitCode : " + exitCode);
                // The exit code is cast directly: 0 means no update, 1 an error and 2 an available
                // update; 3 is the value this class uses for a missing updater.
                _updateState = (UpdateCondition)exitCode;
            }
        }
        catch (Exception ex)
        {
            Debug.Log(ex);
            // Any failure to start or run the updater counts as an error.
            _updateState = UpdateCondition.Error;
        }
    }

    public void ExcuteUpdate()
    {
        if (!File.Exists(FullPath))
        {
            Debug.Log("Update file is missing.");
            _updateState = UpdateCondition.NotExistUpdator;
            return;
        }
        else if (_updateState == UpdateCondition.UpdateAvailable)
        {
            try
            {
                Process p = new Process();

                p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;

                p.StartInfo.FileName = FullPath;
                p.EnableRaisingEvents = true;
                p.Start();

                // The updater is started without waiting, then quitting is enabled and the
                // application exits.
                GUIMainBase.allowQuitting = true;
                UnityEngine.Application.Quit();
            }
            catch (Exception ex)
            {
                Debug.LogError(ex);
            }
        }
    }
}
