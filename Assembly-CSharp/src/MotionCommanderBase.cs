/*
 * Drives a robot controller over a serial or Bluetooth link through edit mode, motion download and
 * remote play, and leaves the device-specific protocol to subclasses through the abstract
 * coroutines. StartEditModeAsync runs OnStartEditing and then reads _enteringEditModeInSucceed,
 * ControllerName, VersionName and Joints, so the subclass coroutine has to fill them in. The
 * firmware version is then checked against a per-controller minimum before IsReady turns true.
 * OnDownload enters the bootloader through OnStartDownloading, sends pages with
 * OnDownloadByPlatform, then calls OnExitDownloading. Transfer results pass to the static OnError,
 * which raises the lost-connection callbacks.
 */
using Motion2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using DarkLauncher;
using UnityEngine;

public abstract class MotionCommanderBase : MonoBehaviour
{
    public static PingInfo controllerPing;
    /// <summary>
    /// Raw ready flag; IsReady also requires the Bluetooth link to be open, so the property can
    /// drop to false without this field changing.
    /// </summary>
    private bool _isReady;
    protected SerialPort _port;
    /// <summary>
    /// Receives the adjusted ready value from the IsReady setter before _isReady is stored.
    /// </summary>
    public System.Action<bool> onReadyAction;
    public System.Action onRPlay;
    public System.Action onRExit;
    public System.Action onRStop;
    /// <summary>
    /// Static events raised by OnError: level 1 on every second read error since the last reset,
    /// level 2 on each transmit failure or unknown result.
    /// </summary>
    public static System.Action onLostConnectionLevel1;
    public static System.Action onLostConnectionLevel2;
    public MotionCommanderType ControlType { get; protected set; }
    /// <summary>
    /// Static, so every commander shares one name; a false IsReady and Terminate both clear it.
    /// </summary>
    public static string ControllerName { get; protected set; }
    public string VersionName { get; protected set; }
    public List<Motion2.Joint> Joints { get; protected set; }
    protected abstract IEnumerator OnStartEditing();
    protected abstract IEnumerator OnExitEditing();
    protected abstract IEnumerator OnStartDownloading();
    protected abstract IEnumerator OnExitDownloading();
    protected abstract IEnumerator OnRPlay(MemoryStream stream, int pageCount);
    protected abstract IEnumerator OnRStop();
    protected abstract IEnumerator OnRExit();
    public abstract IEnumerator SetPose(int[] ids, int[] pose, CoroutineIntArray returnPose);
    public abstract IEnumerator GetPose(int[] ids, CoroutineIntArray returnPose);
    public abstract IEnumerator SetOffset(int[] ids, int[] offsetPose);
    public abstract IEnumerator GetOffset(int[] ids, CoroutineIntArray offset);
    public abstract IEnumerator TorqueOnOff(int[] ids, bool onOff, CoroutineIntArray pose);
    public bool IsBusy { get; set; }
    /// <summary>
    /// The two entering flags are reset to false before the matching subclass coroutine runs and
    /// are read after it finishes; _pageDownloadIsSucceed is set by OnDownloadByPlatform.
    /// </summary>
    protected bool _enteringEditModeInSucceed, _enteringBootloaderIsSucceed, _pageDownloadIsSucceed;
    public bool IsReady
    {
        get { return _isReady && PlatformPluginsManager.bluetooth.IsOpen(); }
        protected set
        {
            // A true value only holds while the Bluetooth link is open.
            value = value && PlatformPluginsManager.bluetooth.IsOpen();
            if (value == false)
            {
                ControllerName = string.Empty;
                VersionName = string.Empty;
                // Requires Initialize to have created Joints.
                Joints.Clear();
            }
            else
            {
                // A fresh connection starts read-error counting from zero.
                ReadErrorCount = 0;
            }
            // The callback and CheckChangedState run before _isReady is stored, so handlers that
            // read IsReady still see the previous state.
            if (onReadyAction != null)
            {
                onReadyAction(value);
            }
            GUIMain.CheckChangedState(gameObject);
            _isReady = value;
        }
    }
    /// <summary>
    /// Minimum firmware version per controller name; unknown names give 0, so any parsable version
    /// passes _CheckVersion.
    /// </summary>
    public static float GetMustVersion(string controllerName)
    {
        switch (controllerName)
        {
            case "OpenCM9.04":
                return 5;
            case "CM-200":
                return 64;
            case "CM-5":
                return 1.1971f;
            case "CM-510":
                return 1.1971f;
            case "CM-530":
                return 1.1978f;
            case "CM-700":
                return 1.1971f;
            default:
                return 0;
        }
    }
    /// <summary>
    /// Flash start address for motion pages per controller name; an unknown name throws
    /// KeyNotFoundException, which OnDownloadByPlatform catches before it stops the download.
    /// </summary>
    public static int GetDownloadAddress(string controllerName)
    {
        int value = 57344;
        if (controllerName == "CM-200") value = 0x800D000;
        else if (controllerName == "CM-5") value = 57344;
        else if (controllerName == "CM-510") value = 122880;
        else if (controllerName == "CM-530") value = 0x8043000;
        else if (controllerName == "CM-700") value = 122880;
        else if (controllerName == "DARwIn") value = 0x0;
        else if (controllerName == "OpenCM9.04") value = 0x0800F800;
        else
        {
            value = -1;
            throw new KeyNotFoundException("" + controllerName);
        }
        Debug.Log("Download Address : " + controllerName + ":" + string.Format("{0:x}", value));
        return value;
    }
    public static int ReadErrorCount { get; set; }
    public static void OnError(COMM_RESULT log)
    {
        switch (log)
        {
            case COMM_RESULT.RX_TIMEOUT:
            case COMM_RESULT.RX_CORRUPT:
                ReadErrorCount++;
                Debug.LogWarning("OnError Level1 : " + log + ":" + ReadErrorCount);
                // Example: the first timeout makes the count 1 and nothing fires; the second makes
                // it 2, which resets it to 0 and raises level 1.
                if (ReadErrorCount > 1)
                {
                    ReadErrorCount = 0;
                    if (onLostConnectionLevel1 != null)
                    {
                        onLostConnectionLevel1();
                    }
                }
                break;
            case COMM_RESULT.TX_FAIL:
            case COMM_RESULT.UNKNOWN:
                Debug.LogWarning("OnError Level2 : " + log);
                if (onLostConnectionLevel2 != null)
                {
                    onLostConnectionLevel2();
                }
                break;
            case COMM_RESULT.RX_SUCCESS:
            case COMM_RESULT.TX_SUCCESS:
                break;
            default:
                Debug.LogWarning("OnError : " + log);
                break;
        }
    }
    /// <summary>
    /// Has to run before IsReady is set or Terminate is called, because both use Joints.
    /// </summary>
    public void Initialize(SerialPort serialPort, MotionCommanderType controlType)
    {
        this._port = serialPort;
        this.ControlType = controlType;
        this.Joints = new List<Motion2.Joint>();
    }
    public void Terminate()
    {
        // Cleared first, so the ready callbacks fire while the port and control type are still
        // set.
        this.IsReady = false;
        this._port = null;
        this.ControlType = MotionCommanderType.Unknown;
        ControllerName = string.Empty;
        VersionName = string.Empty;
    }
    public IEnumerator StartEditModeAsync()
    {
        // Clears the previous controller data and notifies listeners before the probe starts.
        IsReady = false;
        GUIMain.Main.progressWindow.titleText.text = "Connecting...";
        GUIMain.Main.progressWindow.Open();
        this._enteringEditModeInSucceed = false;
        yield return StartCoroutine(this.OnStartEditing());

        if (this._enteringEditModeInSucceed)
        {
            // ControllerName was just filled by OnStartEditing.
            var mustVersion = MotionCommanderBase.GetMustVersion(ControllerName);

            if (this._CheckVersion(mustVersion))
            {
                IsReady = this._enteringEditModeInSucceed;
                var localizedStr = SingletonBase<Localization>.Instance.Get("Controller : {0}, Joints Count : {1}");
                GUIMainBase.Log(GUIMainBase.LogType.Notice, string.Format(localizedStr, ControllerName, Joints.Count));
                GUIMain.Main.PageStorage = MotionCompiler.GetPageStorage(ControllerName);
            }
            else
            {
                // Marks the attempt as failed so the link is dropped below.
                this._enteringEditModeInSucceed = false;
                var localizedStr = SingletonBase<Localization>.Instance.Get("Cannot use controller with this firmware version. Update firmware of {0} from v {1} to v {2} with RoboPlus Manager.");
                GUIMain.Main.messageWindow.onOK = null;
                GUIMain.Main.messageWindow.textViewer.Text = string.Format(localizedStr, ControllerName, VersionName, mustVersion);
                GUIMain.Main.messageWindow.Open();
            }
            GUIMain.IsAutoSynchronizing = false;
        }
        // Covers both a failed entry and a firmware version below the minimum.
        if (this._enteringEditModeInSucceed == false)
        {
            yield return StartCoroutine(PlatformPluginsManager.bluetooth.DoDisconnect());
        }
        // The progress window closes on every path.
        GUIMain.Main.progressWindow.Close();
    }
    public IEnumerator ExitEditModeAsync()
    {
        IsReady = false;
        yield return StartCoroutine(this.OnExitEditing());
    }
    /// <summary>
    /// Strips spaces and parses with the invariant culture, so "1.19 78" becomes 1.1978 and passes
    /// a minimum of 1.1978; text that does not parse returns false.
    /// </summary>
    bool _CheckVersion(float mustVersion)
    {
        float retValue;
        if (float.TryParse(this.VersionName.Trim().Replace(" ", string.Empty), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out retValue))
        {
            return retValue >= mustVersion;
        }
        return false;
    }
    /// <summary>
    /// Sends pages starting at page 1, and the count is the smaller of the last valid page number
    /// and the controller's page storage, e.g. 10 and 30 give 10 pages.
    /// </summary>
    public void DownloadBucket(MemoryStream pagesStream)
    {
        GUIMain.CheckChangedState(gameObject);
        var pageCount = MotionCompiler.GetPageStorage(ControllerName);
        StartCoroutine(this.OnDownload(pagesStream, 1, Mathf.Min(MotionCompiler.lastValidPageNumber, pageCount), 0));
    }
    /// <summary>
    /// The offset data is a single page at index 0, sent after a 0.2 s pause before the bootloader
    /// is entered.
    /// </summary>
    public void DownloadOffset(MemoryStream offsetPageStream)
    {
        GUIMain.CheckChangedState(gameObject);
        StartCoroutine(this.OnDownload(offsetPageStream, 0, 1, 0.2f));
    }
    /// <summary>
    /// Starts the coroutine and returns at once; the result is not reported back to the caller.
    /// </summary>
    public void RPlay(MemoryStream pagesSteam, int pageCount)
    {
        if (!PlatformPluginsManager.IsMobile)
        {
            GUIMainBase.Log(GUIMainBase.LogType.Notice, "Play robot motion");
        }
        StartCoroutine(this.OnRPlay(pagesSteam, pageCount));
    }
    public void RStop()
    {
        StartCoroutine(this.OnRStop());
    }
    public void RExit()
    {
        StartCoroutine(this.OnRExit());
    }
    /// <summary>
    /// IsBusy stays true for the whole coroutine; when GUIMain.IsChanged is false nothing is sent
    /// and only one frame passes.
    /// </summary>
    protected IEnumerator OnDownload(MemoryStream stream, int startPage, int pageCount, float beforeDelay)
    {
        this.IsBusy = true;
        if (!GUIMain.IsChanged)
        {
            yield return null;
        }
        else
        {
            // Cleared before the transfer; a failed download calls CheckChangedState again further
            // down.
            GUIMain.IsChanged = false;
            GUIMain.Main.progressWindow.titleText.text = "Downloading...";
            GUIMain.Main.progressWindow.Open();
            // The subclass coroutines may change the read timeout, so it is saved here and
            // restored whether the bootloader was entered or not.
            var prevReadTimeout = PlatformPluginsManager.bluetooth.GetReadTimeout();
            this._enteringBootloaderIsSucceed = false;
            if (beforeDelay > 0)
            {
                yield return new WaitForSeconds(beforeDelay);
            }
            yield return StartCoroutine(this.OnStartDownloading());

            if (this._enteringBootloaderIsSucceed)
            {
                yield return StartCoroutine(this.OnDownloadByPlatform(startPage, pageCount, stream));
                yield return StartCoroutine(this.OnExitDownloading());

                if (this._pageDownloadIsSucceed == true)
                {
                    GUIMainBase.Log(GUIMainBase.LogType.Notice, "Succeed to download.");
                }
                else
                {
                    GUIMainBase.Log(GUIMainBase.LogType.Error, "Failed to download.");
                    GUIMain.CheckChangedState(gameObject);
                }
            }
            else
            {
                // Failing to enter the bootloader counts as a transmit failure, which raises the
                // level 2 lost-connection event.
                OnError(COMM_RESULT.TX_FAIL);
            }

            PlatformPluginsManager.bluetooth.SetReadTimeout(prevReadTimeout);
            GUIMain.Main.progressWindow.Close();
            GUIMain.Main.progressWindow.contentLabel.text = string.Empty;
            GUIMain.Main.progressWindow.titleText.text = string.Empty;
        }
        this.IsBusy = false;
        // Debug loop: each finished download counts up and triggers another through SendMessage.
        if(SingletonBase<PlatformPluginsManager>.Instance.debugNow)
        {
            SingletonBase<PlatformPluginsManager>.Instance.debugCount++;
            SingletonBase<GUIMainBase>.Instance.SendMessage("OnClickDownloadBucket");
        }
    }
    /// <summary>
    /// Sends an "ld" command, waits for "Ready..", packs the pages and a checksum byte into one
    /// buffer, passes it to the platform's big-data transfer, then waits for "Success" or "Error".
    /// </summary>
    protected IEnumerator OnDownloadByPlatform(int startIndex, int count, MemoryStream stream)
    {
        _pageDownloadIsSucceed = false;
        // Each 512-byte page is read as two 256-byte halves.
        var halfPageCount = count * 2;
        var prevReadTimeout = PlatformPluginsManager.bluetooth.GetReadTimeout();
        var prevWriteTimeout = PlatformPluginsManager.bluetooth.GetWriteTimeout();

        // Drops stale input so the replies matched below come from the bootloader.
        PlatformPluginsManager.bluetooth.DiscardInBuffer(true);
        var pageSize = 512;
        // A controller with no download address cannot take the download.
        var downloadAddress = -1;
        try { downloadAddress = MotionCommanderBase.GetDownloadAddress(ControllerName); }
        catch (KeyNotFoundException) { }
        // Example: startIndex 0 targets the base address, and startIndex 1 targets the base plus
        // 0x200.
        var startAddress = downloadAddress + pageSize * startIndex;
        if (downloadAddress == -1)
        {
            this._pageDownloadIsSucceed = false;
            yield break;
        }
        Debug.Log("ControllerName : " + ControllerName);
        // Three controller names also take the byte length in hex, e.g. two pages give "ld
        // <address> 400"; the others take only the address.
        var command = ((ControllerName.Equals("CM-530") || ControllerName.Equals("CM-200") || ControllerName.Equals("OpenCM9.04")) ? string.Format("ld {0:x} {1:x}", startAddress, pageSize * count) : string.Format("ld {0:x}", startAddress));
        // A failed write is reported, but the code still waits for a reply.
        if (PlatformPluginsManager.bluetooth.WriteLineSafe(command, true) == false)
        {
            MotionCommanderBase.OnError(COMM_RESULT.TX_FAIL);
        }
        // Allows the bootloader up to 8 s to answer.
        PlatformPluginsManager.bluetooth.SetReadTimeout(8000);
        var rxString = new CoroutineString();
        var rxIndex = new CoroutineInt();
        yield return StartCoroutine(PlatformPluginsManager.bluetooth.ReadToAsync(rxString, rxIndex, new string[] { "Ready.." }));

        // An empty reply leaves _pageDownloadIsSucceed false and goes straight to restoring the
        // timeouts.
        if (string.IsNullOrEmpty(rxString.data) == false)
        {
            PlatformPluginsManager.bluetooth.DiscardInBuffer(true);
            long byteSum = 0;
            // startIndex 0 and 1 both read from the start of the stream, and startIndex 3 starts
            // at byte 1024.
            stream.Seek((startIndex > 1) ? pageSize * (startIndex - 1) : 0, SeekOrigin.Begin);
            PlatformPluginsManager.bluetooth.SetWriteTimeout(200);

            {

                var halfPageSize = 256;
                var buffer = new byte[halfPageSize];
                // One extra byte holds the checksum.
                var bigBuffer = new byte[pageSize * count + 1];
                var offset = 0;
                for (var ix = 0; ix < halfPageCount; ix++)
                {
                    stream.Read(buffer, 0, halfPageSize);
                    foreach (var b in buffer)
                    {
                        // The sum covers every byte of every half page sent.
                        byteSum += b;
                    }
                    Array.Copy(buffer, 0, bigBuffer, offset, halfPageSize);
                    offset += halfPageSize;
                }
                // The checksum is the low byte of the sum, e.g. a sum of 0x1234 gives 0x34.
                bigBuffer[bigBuffer.Length - 1] = (byte)(byteSum & 255);
                try
                {
                    Debug.Log(MotionCompiler.BinPath);
                    // Keeps a copy of the exact bytes sent; any failure to write the file is
                    // ignored so the download goes on.
                    File.WriteAllBytes(MotionCompiler.BinPath, bigBuffer);
                }
                catch { }
                yield return StartCoroutine(SingletonBase<PlatformPluginsManager>.Instance.RequestDownloadBigData(bigBuffer));
                if (SingletonBase<PlatformPluginsManager>.Instance.IsSucceedDownloadBigData == true)
                {
                    yield return StartCoroutine(PlatformPluginsManager.bluetooth.ReadToAsync(rxString, rxIndex, new string[] { "Success", "Error" }));
                    // Index 0 means "Success" was matched rather than "Error".
                    if (string.IsNullOrEmpty(rxString.data) == false && rxIndex.data == 0)
                    {
                        this._pageDownloadIsSucceed = true;
                        Debug.Log("Download Succeed");
                    }
                    else
                    {
                        this._pageDownloadIsSucceed = false;
                        Debug.Log("Download Failed : " + rxString.data + ":" + rxIndex.data);
                    }
                    if (this._pageDownloadIsSucceed)
                    {
                        GUIMain.Main.progressWindow.contentLabel.text = string.Format("{0:f1}%", 100f);
                    }
                }
                else
                {
                    this._pageDownloadIsSucceed = false;
                    Debug.Log("Download Failed");
                }
            }
        }
        // Reached on every path after the address check, so both timeouts set above are put back.
        PlatformPluginsManager.bluetooth.SetReadTimeout(prevReadTimeout);
        PlatformPluginsManager.bluetooth.SetWriteTimeout(prevWriteTimeout);
    }
}
