/*
 * Tests the patcher, the update checker and the updater check against an UpdateServer or against
 * files in a fresh install folder. Each test builds a Scene whose data path lies inside that
 * folder and adds the components. It then runs frames until the component reports success, reports
 * failure or shows a window. Installed programs are shell scripts that touch a marker file, so a
 * test can see that a program was started.
 */
using System.IO;
using UnityEngine;
using Xunit;

[Collection("Engine")]
public class PatcherTests
{
    private readonly string install = Temp.Folder();
    private string Installed(string name) { return File.ReadAllText(Path.Combine(install, name)); }

    private Scene PatcherScene()
    {
        // The patcher's data path is three folders below the install folder, yet the assertions
        // expect patchPath to be the install folder itself.
        return new Scene(Path.Combine(install, "Main_Data/Patcher/Patcher_Data"));
    }

    [Fact]
    public void PatcherInstallsAndPlays()
    {
        using (UpdateServer server = new UpdateServer())
        using (Scene scene = PatcherScene())
        {
            string marker = Path.Combine(install, "played");
            // Version v1 holds release notes and a script that touches the marker when run.
            server.Program.Add("v1", "R+Motion.exe", "#!/bin/sh\ntouch '" + marker + "'\n", "ReleaseNotes.txt", "notes one");
            scene.Add<GUIMainBase>();
            RPlusPatcher patcher = scene.Add<RPlusPatcher>();
            int succeeded = 0;
            patcher.onSuccess = () => succeeded++;
            // onSuccess fires exactly once for this first patch.
            scene.FramesUntil(() => patcher.Succeed);
            Assert.Equal(1, succeeded);
            Assert.Equal("v1", patcher.info.globalVersion);
            Assert.Equal("notes one", patcher.info.releaseNote);
            Assert.Equal("Ready!", patcher.info.patchStatus);
            Assert.Equal("Succeed", patcher.info.currentState);
            Assert.Equal(install, patcher.info.patchPath);

            server.Program.Add("v2", "R+Motion.exe", "#!/bin/sh\ntouch '" + marker + "'\n", "ReleaseNotes.txt", "notes two");
            // Refair patches again and picks up v2, whose notes and version replace those of v1.
            patcher.Refair();
            scene.FramesUntil(() => patcher.Succeed);
            Assert.Equal("notes two", patcher.info.releaseNote);
            Assert.Equal("v2", patcher.info.globalVersion);

            // With the program deleted, the first Play requests no quit and the patcher works
            // until it reaches Succeed again. The second Play starts the reinstalled script, shown
            // by the marker, and requests quit.
            File.Delete(Path.Combine(install, "R+Motion.exe"));
            patcher.Play();
            Assert.False(Engine.QuitRequested);
            scene.FramesUntil(() => patcher.Succeed);
            patcher.Play();
            Temp.WaitFor(() => File.Exists(marker));
            Assert.True(Engine.QuitRequested);
            Assert.True(GUIMainBase.allowQuitting);
        }
    }

    [Fact]
    public void PatcherWithoutReleaseNotesAndFailedRun()
    {
        using (UpdateServer server = new UpdateServer())
        using (Scene scene = PatcherScene())
        {
            // A version without release notes gives the fixed text asserted below, and onRun still
            // fires.
            server.Program.Add("v1", "R+Motion.exe", "x");
            RPlusPatcher patcher = scene.Add<RPlusPatcher>();
            bool failed = false, ran = false;
            patcher.onFail = () => failed = true;
            patcher.onRun = () => ran = true;
            scene.FramesUntil(() => patcher.Succeed);
            Assert.Equal("There is no update at all.", patcher.info.releaseNote);
            Assert.True(ran);

            // A required files list naming a path above its own folder makes Redownload end in
            // Failed, with Succeed false.
            File.WriteAllText(Path.Combine(server.Program.Root, "required_files.txt"), "../evil\n");
            patcher.Redownload();
            scene.FramesUntil(() => failed);
            Assert.Equal("Failed", patcher.info.currentState);
            Assert.False(patcher.Succeed);
        }
    }
}

[Collection("Engine")]
public class CheckerTests
{
    private readonly string install = Temp.Folder();

    /// <summary>
    /// Each call makes its own Scene at Main_Data, so calls share no components. It waits until the
    /// expected window shows, presses OK and returns that window's text.
    /// </summary>
    private string Check(UpdateServer server, bool confirm)
    {
        using (Scene scene = new Scene(Path.Combine(install, "Main_Data")))
        {
            GUIMainBase gui = scene.Add<GUIMainBase>();
            RPlusPatchChecker checker = scene.Add<RPlusPatchChecker>();
            checker.CheckUpdate();
            UIConfirmWindow window = confirm ? gui.confirmWindow : gui.messageWindow;
            scene.FramesUntil(() => window.gameObject.activeSelf);
            window.OnClickOK();
            return window.textViewer.Text;
        }
    }

    [Fact]
    public void NewerVersionAsksToStartPatcher()
    {
        using (UpdateServer server = new UpdateServer())
        {
            server.Version.Add("v1", "version.txt", "1");
            // The installed version matches the newest stored version, so no update is offered and
            // no quit is requested.
            Temp.Write(install, ".patcher/version", "v1");
            Assert.Equal("You already have the latest version.", Check(server, false));
            Assert.False(Engine.QuitRequested);

            string marker = Path.Combine(install, "patcher-started");
            string patcher = Temp.Write(install, "Main_Data/Patcher/R+Motion_Patcher.exe", "#!/bin/sh\ntouch '" + marker + "'\n");
            // The patcher script is made runnable so that pressing OK can start it, and the marker
            // proves that it ran.
            DarkNet20.System.IO.File.SetAllPermissions(patcher);
            server.Version.Add("v2", "version.txt", "2");
            Assert.Equal("A newer version of R+ Motion is available. Would you like to update?", Check(server, true));
            Temp.WaitFor(() => File.Exists(marker));
            Assert.True(Engine.QuitRequested);
        }
    }

    [Fact]
    public void UnreachableSourceFailsToCheck()
    {
        // The server is stopped at once, but the default proxy it set stays pointed at that port,
        // so the check reaches no server and reports failure.
        using (new UpdateServer())
        {
        }
        Assert.Equal("Failed to check for updates.Failed", Check(null, false));
    }
}

[Collection("Engine")]
public class UpdateCheckTests
{
    [Fact]
    public void UpdaterExitCodeGivesStateAndUpdateStartsIt()
    {
        string folder = Temp.Folder();
        using (Scene scene = new Scene(folder))
        {
            UpdateCheck check = scene.Add<UpdateCheck>();
            // The updater path first points into the empty folder, so the check finds no updater.
            UpdateCheck._updatorName = Path.Combine(folder, "wyUpdate.exe");
            check.CheckUpdate();
            Assert.Equal(UpdateCheck.UpdateCondition.NotExistUpdator, check.UpdateState);

            File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "wyUpdate.exe"), UpdateCheck._updatorName);
            // With exitCode 0 in the config the state is NoUpdate and ExcuteUpdate requests no
            // quit. With 2 below it, the state is UpdateAvailable and quit is requested.
            File.WriteAllText(UpdateCheck._updatorName + ".config", "<configuration><appSettings><add key=\"exitCode\" value=\"0\"/></appSettings></configuration>");
            check.CheckUpdate();
            Assert.Equal(UpdateCheck.UpdateCondition.NoUpdate, check.UpdateState);
            check.ExcuteUpdate();
            Assert.False(Engine.QuitRequested);

            File.WriteAllText(UpdateCheck._updatorName + ".config", "<configuration><appSettings><add key=\"exitCode\" value=\"2\"/></appSettings></configuration>");
            check.CheckUpdate();
            Assert.Equal(UpdateCheck.UpdateCondition.UpdateAvailable, check.UpdateState);
            check.ExcuteUpdate();
            Assert.True(Engine.QuitRequested);
        }
    }
}
