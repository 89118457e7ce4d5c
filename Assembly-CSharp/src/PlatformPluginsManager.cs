using System.Collections;
using System.IO.Ports;
using System.Linq;
using UnityEngine;

/// <summary>
/// The platform's plug-ins: which platform runs, the link to the controller (on a desktop the
/// serial-port BluetoothForWindows) and the requests that move the controller in and out of its
/// download mode.
/// </summary>
public class PlatformPluginsManager : SingletonBase<PlatformPluginsManager>
{
    public static BluetoothBase bluetooth;

    public bool debugNow;
    public int debugCount;
    public int syncReadTry;
    public int syncReadError;

    public bool IsSucceedDownloadBigData { get; private set; }
    public bool IsSucceedStartPacketDownload { get; private set; }
    public bool IsSucceedExitPacketDownload { get; private set; }
    public bool IsSucceedStartStringEdit { get; private set; }
    public bool IsSucceedStartStringDownload { get; private set; }
    public bool IsSucceedExitStringDownload { get; private set; }

    /// <summary>
    /// A text-command controller's name and version, and its joints as "id:model" entries.
    /// </summary>
    public string[] ControllerInfo = new string[2];
    public string[] JointsInfo = new string[0];

    public static bool IsAndroid
    {
        get { return Application.platform == RuntimePlatform.Android; }
    }

    public static bool IsIOS
    {
        get { return Application.platform == RuntimePlatform.IPhonePlayer; }
    }

    public static bool IsWindows
    {
        get { return Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor; }
    }

    public static bool IsOSX
    {
        get { return Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor; }
    }

    public static bool IsMobile
    {
        get { return IsAndroid || IsIOS; }
    }

    protected override void OnAwake()
    {
        base.OnAwake();
        if (!IsMobile)
        {
            bluetooth = new BluetoothForWindows(this);
        }
    }

    /// <summary>
    /// Text whose letters come decomposed (as macOS file names do) composed again.
    /// </summary>
    public static string ConvertNfdToNfc(string text)
    {
        return text.Normalize(System.Text.NormalizationForm.FormC);
    }

    /// <summary>
    /// Each serial port as "name\naddress".
    /// </summary>
    public static string[] GetSerialPorts()
    {
        return SerialPort.GetPortNames().Select(address => System.IO.Path.GetFileName(address) + "\n" + address).ToArray();
    }

    /// <summary>
    /// Windows opens COM ports above COM9 only by their device path.
    /// </summary>
    public static string ConvertAddressPrefix(string address)
    {
        return IsWindows && address.StartsWith("COM") ? @"\\.\" + address : address;
    }

    /// <summary>
    /// "Info" asks a text-command controller for a line "name version" and a line of its joints,
    /// "id:model" entries with the model in three digits, separated by spaces. The joints line keeps
    /// its line end, which the commander cuts from the last model.
    /// </summary>
    public IEnumerator RequestStartStringEdit()
    {
        CoroutineString info = new CoroutineString();
        CoroutineString joints = new CoroutineString();
        // An empty line first ends what the controller runs and any text sent before, as "v0".
        bluetooth.WriteLineSafe(string.Empty, true);
        yield return new WaitForSeconds(0.25f);
        bluetooth.DiscardInBuffer(false);
        bool written = bluetooth.WriteLineSafe("Info", true);
        yield return StartCoroutine(bluetooth.ReadToAsync(info, null, new string[] { "\n" }));
        yield return StartCoroutine(bluetooth.ReadToAsync(joints, null, new string[] { "\n" }));
        ControllerInfo = info.data.Trim().SplitSpace();
        JointsInfo = joints.data.TrimEnd('\n').SplitSpace();
        IsSucceedStartStringEdit = written && ControllerInfo.Length == 2 && joints.data.Length > 0;
    }

    /// <summary>
    /// An empty line ends whatever the controller runs.
    /// </summary>
    public IEnumerator RequestExitStringEdit()
    {
        bluetooth.WriteLineSafe(string.Empty, true);
        yield break;
    }

    /// <summary>
    /// A text-command controller downloads through the same bootloader as a packet one.
    /// </summary>
    public IEnumerator RequestStartStringDownload()
    {
        yield return StartCoroutine(bluetooth.ChangeControllerMode(ControllerMode.Bootloader));
        yield return StartCoroutine(RequestStartPacketDownload());
        IsSucceedStartStringDownload = IsSucceedStartPacketDownload;
    }

    public IEnumerator RequestExitStringDownload()
    {
        yield return StartCoroutine(RequestExitPacketDownload());
        IsSucceedExitStringDownload = IsSucceedExitPacketDownload;
    }

    public IEnumerator RequestDownloadBigData(byte[] bigBuffer)
    {
        IsSucceedDownloadBigData = false;
        yield return StartCoroutine(bluetooth.DoDownloadBigData(bigBuffer,
            result => IsSucceedDownloadBigData = result == bool.TrueString,
            sent =>
            {
                GUIMain.Main.progressWindow.contentLabel.text = string.Format("{0:f1}%", int.Parse(sent) * 100f / bigBuffer.Length);
                Debug.Log("Download : " + GUIMain.Main.progressWindow.contentLabel.text);
            }));
        // The upload owned the port; the read loop takes it back for the controller's answer.
        bluetooth.isDownloadingBigData = false;
    }

    /// <summary>
    /// After the switch to the bootloader, its prompt says that it waits for a command.
    /// </summary>
    public IEnumerator RequestStartPacketDownload()
    {
        CoroutineString prompt = new CoroutineString();
        yield return StartCoroutine(bluetooth.ReadToAsync(prompt, null, new string[] { ">" }));
        IsSucceedStartPacketDownload = !string.IsNullOrEmpty(prompt.data);
    }

    /// <summary>
    /// "go" leaves the bootloader and starts the controller's program.
    /// </summary>
    public IEnumerator RequestExitPacketDownload()
    {
        IsSucceedExitPacketDownload = bluetooth.WriteLineSafe("go", true);
        yield return new WaitForSeconds(0.1f);
    }
}
