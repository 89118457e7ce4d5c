/*
 * Drives the string-mode commander through ControllerLink controllers, using the scene and
 * commander of CommanderTests. Each block opens a link, enters edit mode through StartEditing, and
 * then checks what the commander reports, what the registers on the link hold and what was logged.
 * The Engine collection keeps these tests from running beside other engine tests.
 */
using System.IO;
using System.Linq;
using Xunit;

[Collection("Engine")]
public class StringCommanderTests : CommanderTests
{
    private void StartEditing(ControllerLink link)
    {
        StartEditing<MotionStringCommander>(link, MotionCommanderType.String);
    }

    [Fact]
    public void EditModeReadsNameVersionAndJoints()
    {
        // The joints line's last entry, "20:029\r", is cut to its three-digit model.
        using (ControllerLink link = new ControllerLink("servos=1:12,2:12,19:29,20:29", "name=CM-510"))
        using (scene)
        {
            StartEditing(link);
            Assert.True(commander.IsReady);
            Assert.Equal("CM-510", MotionCommanderBase.ControllerName);
            // The version and the controller name come from the same reply line, which is read
            // when edit mode starts.
            Assert.Equal("41", commander.VersionName);
            Assert.Equal(new[] { "1 AX-12", "2 AX-12", "19 MX-28", "20 MX-28" }, commander.Joints.Select(j => j.id + " " + j.name));
            SerialPortCTRL.closePort();
        }
        // The shared scene was disposed by the block above, so this block and the next make their
        // own Scene, whose constructor empties the engine again. A controller that only sleeps
        // never becomes ready.
        using (ControllerLink link = new ControllerLink("sleep 600", false))
        using (Scene silent = new Scene(Temp.Folder()))
        {
            StartEditing(link);
            Assert.False(commander.IsReady);
        }
        // A controller that sends its models in fewer than three digits.
        string device = Temp.Write(Temp.Folder(), "device.sh", "read line; read info; printf 'CM-510 41\\r\\n1:12 19:29\\r\\n'; exec cat >/dev/null\n");
        // The script reads the two request lines, answers with a name and version line and a
        // two-entry joints line, then discards all further input.
        using (ControllerLink link = new ControllerLink("sh " + device, false))
        using (Scene shortModels = new Scene(Temp.Folder()))
        {
            StartEditing(link);
            Assert.True(commander.IsReady);
            // Models 12 and 29 give the same names as their three-digit forms in the first block.
            Assert.Equal(new[] { "1 AX-12", "19 MX-28" }, commander.Joints.Select(j => j.id + " " + j.name));
            SerialPortCTRL.closePort();
        }
    }

    [Fact]
    public void PoseTorqueAndOffsets()
    {
        using (ControllerLink link = new ControllerLink("servos=1:12,2:12,19:29"))
        using (scene)
        {
            StartEditing(link);
            Assert.Equal(new[] { 2048, 600 }, Run(r => commander.SetPose(new[] { 19, 1 }, new[] { 2048, 600 }, r), 2));
            // Joint 2 was not given ("----"); ID 3 has no servo, so its slot is "----" too.
            Assert.Equal(new[] { 512, 600, 2048, MotionCompiler.MotorInvalidState }, Run(r => commander.GetPose(new[] { 2, 1, 19, 3 }, r), 4));
            Run(r => commander.TorqueOnOff(new[] { 1, 2 }, false, r), 3);
            // Register 24 of joint 2 reads 0 after torque is switched off and 1 after it is
            // switched on.
            Assert.Equal(0, Register(2, 24));
            Assert.Equal(new[] { 0, 600, 512 }, Run(r => commander.TorqueOnOff(new[] { 1, 2 }, true, r), 3));
            Assert.Equal(1, Register(2, 24));

            // ID 1 keeps 5 in the second call, so only one "OSet 1" line is logged, while ID 2 is
            // logged both times. Negatives are sent as 1024 plus their size, so -5 gives 1029 and
            // -6 gives 1030.
            scene.Run(commander.SetOffset(new[] { 1, 2 }, new[] { 5, -5 }));
            scene.Run(commander.SetOffset(new[] { 1, 2 }, new[] { 5, -6 }));
            string log = scene.Log.ToString();
            Assert.Equal(new[] { "OSet 1 5", "OSet 2 1029", "OSet 2 1030" }, log.Split('\n').Where(l => l.Contains("WriteLine : OSet")).Select(l => l.Substring(l.IndexOf("OSet"))));
            // GetOffset returns the sent form, 1030, rather than -6.
            Assert.Equal(new[] { 5, 1030 }, Run(r => commander.GetOffset(new[] { 1, 2 }, r), 2));
            SerialPortCTRL.closePort();
        }
    }

    [Fact]
    public void DownloadPlayStopExit()
    {
        using (ControllerLink link = new ControllerLink())
        using (scene)
        {
            StartEditing(link);
            RecordCallbacks();
            commander.DownloadBucket(new MemoryStream(new byte[512]));
            // The 512-byte bucket counts as downloaded once the commander is no longer busy and
            // its success line is in the log.
            scene.FramesUntil(() => !commander.IsBusy);
            Assert.Contains("Succeed to download.", scene.Log.ToString());
            GUIMain.IsChanged = true;
            commander.RPlay(new MemoryStream(new byte[512]), 1);
            scene.FramesUntil(() => calls == "play ");
            // Register 66 of ID 200 reads 2 while playing, 0xFFFF after RStop and 0 after RExit,
            // in step with the callback order recorded in calls.
            Assert.Equal(2, Register(200, 66));
            commander.RStop();
            Assert.Equal("play stop ", calls);
            Assert.Equal(0xFFFF, Register(200, 66));
            commander.RExit();
            Assert.Equal("play stop exit", calls);
            Assert.Equal(0, Register(200, 66));

            int level2 = 0;
            MotionCommanderBase.onLostConnectionLevel2 = () => level2++;
            // With the port closed, RStop reports a lost connection through the level 2 callback
            // exactly once.
            SerialPortCTRL.closePort();
            commander.RStop();
            Assert.Equal(1, level2);
        }
    }
}
