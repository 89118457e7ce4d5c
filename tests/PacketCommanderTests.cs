/*
 * These tests connect a MotionCommanderBase subclass over the serial link to a ControllerLink and
 * drive it through Scene. StartEditing clears the static callbacks and error count, adds GUIMain
 * and PlatformPluginsManager, connects, initializes the commander on SerialPortCTRL.port and
 * enters edit mode. Coroutine calls write their results into holder objects, which Run and
 * Register read once scene.Run has driven the coroutine.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// A commander on the serial link, against the controller stand-in.
/// </summary>
public abstract class CommanderTests
{
    protected readonly Scene scene = new Scene(Temp.Folder());
    protected MotionCommanderBase commander;

    protected BluetoothBase Link
    {
        get { return PlatformPluginsManager.bluetooth; }
    }

    /// <summary>
    /// DoConnect reports its outcome as a string, which is parsed here as a bool; a connection that
    /// never reports leaves the result false.
    /// </summary>
    protected bool Connect(string entry)
    {
        bool connected = false;
        scene.Run(Link.DoConnect(entry, result => connected = bool.Parse(result)));
        return connected;
    }

    protected void StartEditing<T>(ControllerLink link, MotionCommanderType type) where T : MotionCommanderBase
    {
        // These statics live beyond one test, so handlers or error counts left by an earlier test
        // would otherwise fire or count here.
        MotionCommanderBase.controllerPing = null;
        MotionCommanderBase.onLostConnectionLevel1 = null;
        MotionCommanderBase.onLostConnectionLevel2 = null;
        MotionCommanderBase.ReadErrorCount = 0;
        scene.Add<GUIMain>();
        scene.Add<PlatformPluginsManager>();
        commander = scene.Add<T>();
        Assert.True(Connect(link.Entry));
        commander.Initialize(SerialPortCTRL.port, type);
        scene.Run(commander.StartEditModeAsync());
    }

    /// <summary>
    /// The commander's play, stop and exit callbacks, in the order they fired.
    /// </summary>
    protected string calls = "";

    protected void RecordCallbacks()
    {
        commander.onRPlay = () => calls += "play ";
        commander.onRStop = () => calls += "stop ";
        commander.onRExit = () => calls += "exit";
        MotionCompiler.lastValidPageNumber = 1;
    }

    /// <summary>
    /// Sizes the result holder to one slot per requested joint and returns what the coroutine wrote
    /// into it.
    /// </summary>
    protected int[] Run(Func<CoroutineIntArray, System.Collections.IEnumerator> call, int length)
    {
        CoroutineIntArray result = new CoroutineIntArray(length);
        scene.Run(call(result));
        return result.data;
    }

    /// <summary>
    /// Reads two bytes and joins them low byte first: bytes 0x60 and 0x00 give 96. Any reply other
    /// than RX_SUCCESS fails the test.
    /// </summary>
    protected int Register(int id, int address)
    {
        CoroutineCommResult result = new CoroutineCommResult();
        CoroutineByteArray data = new CoroutineByteArray(2);
        scene.Run(Link.ReadDxlAsync(result, id, address, 2, data));
        Assert.Equal(COMM_RESULT.RX_SUCCESS, result.data);
        return data.data[0] | data.data[1] << 8;
    }
}

[Collection("Engine")]
public class PacketCommanderTests : CommanderTests
{
    private void StartEditing(ControllerLink link)
    {
        StartEditing<MotionPacketCommander>(link, MotionCommanderType.Packet);
    }

    /// <summary>
    /// Only the listed device connects. An unknown name and an entry containing a newline both fail
    /// and leave the port closed. An open link runs at 57600 baud until DoDisconnect.
    /// </summary>
    [Fact]
    public void PortSearchConnectAndDisconnect()
    {
        using (ControllerLink link = new ControllerLink())
        using (scene)
        {
            scene.Add<PlatformPluginsManager>();
            Assert.Contains(link.Entry, PlatformPluginsManager.GetSerialPorts());
            Assert.False(Connect("ttyUSB9"));
            Assert.False(Connect("missing\n/dev/ttyUSB89"));
            Assert.False(Link.IsOpen());
            Assert.True(Connect(link.Entry));
            Assert.True(Link.IsOpen());
            Assert.Equal(57600, Link.GetBaudrate());
            scene.Run(Link.DoDisconnect());
            Assert.False(Link.IsOpen());
        }
    }

    /// <summary>
    /// Entering edit mode identifies the controller and firmware, finds joints 1 to 20 with the
    /// last one an MX-28, and logs a summary; leaving edit mode clears IsReady.
    /// </summary>
    [Fact]
    public void EditModeFindsControllerAndJoints()
    {
        using (ControllerLink link = new ControllerLink())
        using (scene)
        {
            StartEditing(link);
            Assert.True(commander.IsReady);
            Assert.Equal("CM-530", MotionCommanderBase.ControllerName);
            Assert.Equal("41", commander.VersionName);
            Assert.Equal(Enumerable.Range(1, 20), commander.Joints.Select(j => j.id));
            Assert.Equal("MX-28", commander.Joints[19].name);
            Assert.Contains("Controller : CM-530, Joints Count : 20", scene.Log.ToString());
            scene.Run(commander.ExitEditModeAsync());
            Assert.False(commander.IsReady);
            SerialPortCTRL.closePort();
        }
    }

    /// <summary>
    /// Firmware 4 on this model is refused with an update message, and the link is closed.
    /// </summary>
    [Fact]
    public void OldFirmwareOrSilentControllerIsNotReady()
    {
        using (ControllerLink link = new ControllerLink("model=400", "firmware=4"))
        using (scene)
        {
            StartEditing(link);
            Assert.False(commander.IsReady);
            Assert.Equal("Cannot use controller with this firmware version. Update firmware of OpenCM9.04 from v 4 to v 5 with RoboPlus Manager.", GUIMain.Main.messageWindow.textViewer.Text);
            Assert.False(Link.IsOpen());
        }
        // A controller that never answers also ends not ready with the link closed.
        using (ControllerLink link = new ControllerLink("sleep 600", false))
        using (Scene silent = new Scene(Temp.Folder()))
        {
            StartEditing(link);
            Assert.False(commander.IsReady);
            Assert.False(Link.IsOpen());
        }
    }

    [Fact]
    public void PoseTorqueAndOffsets()
    {
        // Joint 2 of the robot model is not on the bus.
        using (ControllerLink link = new ControllerLink("servos=1:12,19:29"))
        using (scene)
        {
            StartEditing(link);
            // Joint 2 reads as MotorInvalidState in both calls, while SetPose echoes back the
            // values it sent to the joints on the bus.
            Assert.Equal(new[] { 512, 512, MotionCompiler.MotorInvalidState }, Run(r => commander.GetPose(new[] { 1, 19, 2 }, r), 3));
            Assert.Equal(new[] { 600, 2048, MotionCompiler.MotorInvalidState }, Run(r => commander.SetPose(new[] { 1, 19, 2 }, new[] { 600, 2048, 700 }, r), 3));
            // |600 - 512| >> 2 is below 32, so 32; the 4096-step joint 19 gets |2048 - 512| >> 2 = 384
            // times 1024 / 4096.
            Assert.Equal(32, Register(1, 32));
            Assert.Equal(96, Register(19, 32));
            Assert.Equal(new[] { 600, 2048 }, Run(r => commander.GetPose(new[] { 1, 19 }, r), 2));

            // Torque off answers MotorTorqueOff for each joint and clears register 24; torque on
            // answers current positions and sets it to 1.
            Assert.Equal(new[] { MotionCompiler.MotorTorqueOff, MotionCompiler.MotorTorqueOff }, Run(r => commander.TorqueOnOff(new[] { 1, 19 }, false, r), 2));
            Assert.Equal(0, Register(19, 24));
            Assert.Equal(new[] { 600, 2048 }, Run(r => commander.TorqueOnOff(new[] { 1, 19 }, true, r), 2));
            Assert.Equal(1, Register(19, 24));

            scene.Run(commander.SetOffset(new[] { 1, 19 }, new[] { 5, -5 }));
            // Joint 3 had no offset set and reads 0.
            Assert.Equal(new[] { 5, -5, 0 }, Run(r => commander.GetOffset(new[] { 1, 19, 3 }, r), 3));
            SerialPortCTRL.closePort();

            // With the port closed, a read reports lost connection through the level-2 handler
            // exactly once.
            int lost = 0;
            MotionCommanderBase.onLostConnectionLevel2 = () => lost++;
            Run(r => commander.GetOffset(new[] { 1 }, r), 1);
            Assert.Equal(1, lost);
        }
    }

    /// <summary>
    /// Builds 1024 bytes of i × 3 cut to a byte, passes them to the download call, waits until the
    /// commander is idle, then returns the log.
    /// </summary>
    private string Download(ControllerLink link, Action<MemoryStream> download)
    {
        StartEditing(link);
        byte[] motion = Enumerable.Range(0, 1024).Select(i => (byte)(i * 3)).ToArray();
        download(new MemoryStream(motion));
        scene.FramesUntil(() => !commander.IsBusy);
        SerialPortCTRL.closePort();
        return scene.Log.ToString();
    }

    [Fact]
    public void DownloadBucketUploadsPages()
    {
        using (ControllerLink link = new ControllerLink())
        using (scene)
        {
            MotionCompiler.lastValidPageNumber = 2;
            string log = Download(link, stream => commander.DownloadBucket(stream));
            Assert.Contains("Download : 87.4%", log);
            Assert.Contains("Succeed to download.", log);
            byte[] bin = File.ReadAllBytes(MotionCompiler.BinPath);
            Assert.Equal(1025, bin.Length);
            // The bin file holds the 1024 data bytes plus one checksum byte, the low 8 bits of
            // their sum; a successful download clears GUIMain.IsChanged.
            Assert.Equal(bin.Take(1024).Sum(b => b) & 0xFF, bin[1024]);
            Assert.False(GUIMain.IsChanged);
        }
    }

    [Fact]
    public void RefusedOffsetDownloadFails()
    {
        using (ControllerLink link = new ControllerLink("upload=refuse"))
        using (scene)
        {
            string log = Download(link, stream => commander.DownloadOffset(stream));
            Assert.Contains("Failed to download.", log);
            // The 513-byte offset file is still written, the refusal is logged as a failure, and
            // IsChanged stays true.
            Assert.Equal(513, File.ReadAllBytes(MotionCompiler.BinPath).Length);
            Assert.True(GUIMain.IsChanged);
        }
    }

    [Fact]
    public void UploadShorterThanChunkIsSent()
    {
        // The 100 bytes are shorter than one chunk and must still be sent; tee records everything
        // the link receives.
        string received = Path.Combine(Temp.Folder(), "received");
        using (ControllerLink link = new ControllerLink("tee " + received, false))
        using (scene)
        {
            scene.Add<PlatformPluginsManager>();
            Assert.True(Connect(link.Entry));
            byte[] upload = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            string result = null;
            scene.Run(Link.DoDownloadBigData(upload, r => result = r, sent => { }));
            Assert.Equal(bool.TrueString, result);
            // After the "v0" that connecting sends.
            Temp.WaitFor(() => File.ReadAllBytes(received).Length == 102, 5000);
            // Skipping the two bytes sent on connect leaves exactly the upload.
            Assert.Equal(upload, File.ReadAllBytes(received).Skip(2));
            SerialPortCTRL.closePort();
        }
    }

    [Fact]
    public void PlayStopExitAndLostConnection()
    {
        using (ControllerLink link = new ControllerLink())
        using (scene)
        {
            StartEditing(link);
            RecordCallbacks();
            // The callbacks fire in the order play, stop, exit, each after its own call, and the
            // controller's MTN reply is logged.
            commander.RPlay(new MemoryStream(new byte[512]), 1);
            scene.FramesUntil(() => calls == "play ");
            commander.RStop();
            scene.FramesUntil(() => calls == "play stop ");
            commander.RExit();
            scene.FramesUntil(() => calls == "play stop exit");
            Assert.Contains("rxString.data : MTN", scene.Log.ToString());

            int level1 = 0, level2 = 0;
            MotionCommanderBase.onLostConnectionLevel1 = () => level1++;
            MotionCommanderBase.onLostConnectionLevel2 = () => level2++;
            // A timeout alone does not raise the level-1 handler, but a corrupt reply raises it
            // once. A call on a closed port then raises level 2.
            MotionCommanderBase.OnError(COMM_RESULT.RX_TIMEOUT);
            Assert.Equal(0, level1);
            MotionCommanderBase.OnError(COMM_RESULT.RX_CORRUPT);
            Assert.Equal(1, level1);
            SerialPortCTRL.closePort();
            Run(r => commander.SetPose(new[] { 1 }, new[] { 500 }, r), 1);
            Assert.Equal(1, level2);
        }
    }

    [Fact]
    public void DamagedReplyIsCorruptAndMissingReplyTimesOut()
    {
        using (ControllerLink link = new ControllerLink())
        using (scene)
        {
            scene.Add<PlatformPluginsManager>();
            Assert.True(Connect(link.Entry));
            CoroutineCommResult result = new CoroutineCommResult();
            // Nothing answers for joint 27, so the read times out.
            scene.Run(Link.ReadDxlAsync(result, 27, 30, 2, new CoroutineByteArray(2)));
            Assert.Equal(COMM_RESULT.RX_TIMEOUT, result.data);

            // A reply for joint 27 is built with every bit of its last byte flipped. It is queued
            // straight into the read buffer, so the next read parses it and reports RX_CORRUPT.
            byte[] reply = BluetoothBase.MakePacket(27, 0x55, new byte[] { 0, 1, 2 });
            reply[reply.Length - 1] ^= 0xFF;
            foreach (byte b in reply) Link.readBuffer.Enqueue(b);
            scene.Run(Link.ReadDxlAsync(result, 27, 30, 2, new CoroutineByteArray(2)));
            Assert.Equal(COMM_RESULT.RX_CORRUPT, result.data);
            SerialPortCTRL.closePort();
        }
    }
}
