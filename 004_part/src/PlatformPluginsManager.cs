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
