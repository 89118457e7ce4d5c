/*
 * Implements the BluetoothBase transport on Windows over a serial port held in
 * SerialPortCTRL.port, which all members read and replace. The constructor starts a coroutine
 * that, once per frame, drains incoming bytes into readBuffer. Connecting and bulk downloads do
 * their blocking port work on a background thread while the coroutine yields each frame until a
 * done flag is set. Each then reports the outcome to its callback as bool.TrueString or
 * bool.FalseString. The Write overloads throw TimeoutException when no port exists, so callers
 * handle a missing port like a send timeout.
 */
using System.Collections;
using System;
using UnityEngine;
using System.Threading;

public class BluetoothForWindows : BluetoothBase
{
    public BluetoothForWindows(MonoBehaviour mono) : base(mono)
    {
        mono.StartCoroutine(_ReadEvent());
    }

    IEnumerator _ReadEvent()
    {
        while (true)
        {
            // No read happens while a bulk download is flagged or no port exists; the loop just
            // waits for the next frame.
            if (isDownloadingBigData == false && SerialPortCTRL.port != null)
            {
                try
                {
                    // Reads until ReadByte throws, usually a timeout once no byte arrives, so one
                    // frame drains everything waiting; every exception is swallowed and reading
                    // resumes next frame.
                    while (true)
                    {
                        int data = SerialPortCTRL.port.ReadByte();
                        if (data > -1)
                        {
                            byte read = (byte)data;
                            readBuffer.Enqueue(read);
                        }
                        else
                        {
                            Debug.LogWarning("Maybe port is unplugged!");
                            // With the port cleared, the next ReadByte in this loop throws and
                            // ends the drain, IsOpen reports false and every Write throws
                            // TimeoutException.
                            SerialPortCTRL.port = null;
                            MotionCommanderBase.OnError(COMM_RESULT.TX_FAIL);
                        }
                    }
                }
                catch (System.TimeoutException)
                {
                }
                catch (System.InvalidOperationException)
                {
                }
                catch (System.Exception)
                {
                }
            }
            yield return null;
        }
    }

    #region implemented abstract members of BluetoothBase

    public override int WriteTimeout { get; set; }

    public override int ReadTimeout { get; set; }

    public override int BufferCount
    {
        get
        {
            return readBuffer.Count;
        }
    }

    public override bool IsSupportedBLE
    {
        get
        {
            return false;
        }
    }

    public override bool IsSupportedClassic
    {
        get
        {
            return true;
        }
    }

    public override void SetBluetoothEnable(bool enable, Action<string> action)
    {
        isEnablingBluetooth = true;
        // No adapter is switched; the callback simply echoes the requested state.
        action(enable ? bool.TrueString : bool.FalseString);
    }

    public override string[] DoSearchBluetooth(Action<string> action)
    {
        // Devices are the serial port names from the plugin manager; the callback is not invoked.
        return PlatformPluginsManager.GetSerialPorts();
    }

    public override IEnumerator DoConnect(string portName, Action<string> action)
    {
        isConnectingBluetooth = true;
        // portName must hold "name\naddress"; an entry without an address cannot connect.
        string[] nameAndAddress = portName.SplitNewline();
        if (nameAndAddress.Length < 2)
        {
            action(bool.FalseString);
            yield break;
        }
        string portAddress = PlatformPluginsManager.ConvertAddressPrefix(nameAndAddress[1]);
        // A match on this fixed device name selects 16-byte chunks with no pause in
        // DoDownloadBigData.
        isMicroUSB = nameAndAddress[0] == "NORSALIO Virtual COM Port";
        if (isMicroUSB) Debug.LogWarning("isMicroUSB On");
        bool threadIsDone = false;
        bool connected = false;
        // Opening and the first write can block, so they run off the main thread; if either
        // throws, the port is closed and the result is false.
        ThreadStart ts = delegate
        {
            try
            {
                connected = SerialPortCTRL.openPort(portAddress);
                SerialPortCTRL.port.Write("v0");
                // Goes through the platform's bluetooth instance, whose SetBaudrate here also sets
                // port.BaudRate, so the port must be open by now.
                PlatformPluginsManager.bluetooth.SetBaudrate(57600);
            }
            catch (Exception e)
            {
                SerialPortCTRL.closePort();
                connected = false;
                Debug.LogWarning("Not Open! " + e);
            }
            threadIsDone = true;
        };
        Thread thread = new Thread(ts);
        thread.IsBackground = true;
        thread.Start();
        while (!threadIsDone)
        {
            yield return null;
        }
        // By this point the delegate has already set threadIsDone, so its work is complete.
        thread.Abort();
        action(connected ? bool.TrueString : bool.FalseString);
        Debug.Log("Connect: " + portAddress + ":" + connected);
    }

    public override IEnumerator WaitForInitialized()
    {
        yield break;
    }

    public override IEnumerator DoDisconnect()
    {
        SerialPortCTRL.closePort();
        yield break;
    }

    public override bool IsOpen()
    {
        return SerialPortCTRL.port != null && SerialPortCTRL.port.IsOpen;
    }

    public override IEnumerator DoDownloadBigData(byte[] bigBuffer, Action<string> action, Action<string> progressResult)
    {
        isDownloadingBigData = true;
        const int chunkUSB = 16;
        const int chunkOther = 128;
        // Example: a USB port sends 16-byte chunks with no sleep; any other sends 128-byte chunks
        // with an 8 ms sleep after each.
        int unitSize = isMicroUSB ? chunkUSB : chunkOther;
        int delay = isMicroUSB ? 0 : 8;
        COMM_RESULT retVal = COMM_RESULT.TX_SUCCESS;
        bool threadIsDone = false;
        // Clears stale input before the first chunk goes out.
        DiscardInBuffer(true);
        ThreadStart ts = delegate
        {
            // A null or empty buffer sends nothing and still reports success; one shorter than
            // unitSize goes out whole as the tail.
            if (bigBuffer != null && bigBuffer.Length > 0)
            {
                int i = 0;
                int progress = 0;
                // Full chunks go out only while i < max, so the last piece always goes through the
                // tail write. Example: 300 bytes at 128 sends chunks at 0 and 128, then a 44-byte
                // tail; 256 bytes sends one chunk, then a 128-byte tail.
                int max = bigBuffer.Length - unitSize;
                var chunk = new byte[unitSize];
                try
                {
                    for (i = 0; i < max; i += unitSize)
                    {
                        Array.Copy(bigBuffer, i, chunk, 0, unitSize);
                        // Per-chunk logging is off; only the tail write logs.
                        Write(chunk, chunk.Length, false);
                        progress += unitSize;
                        // Progress fires every 128 bytes and reports the start offset of the chunk
                        // just sent. Example: USB reports "112" after its eighth 16-byte chunk;
                        // other ports report after every chunk: "0", "128" and so on.
                        if (progress >= chunkOther)
                        {
                            progressResult(i.ToString());
                            progress = 0;
                        }
                        if (isMicroUSB == false) Thread.Sleep(delay);
                    }
                    if (bigBuffer.Length > i)
                    {
                        var tail = new byte[bigBuffer.Length - i];
                        Array.Copy(bigBuffer, i, tail, 0, tail.Length);
                        Write(tail, tail.Length);
                    }
                }
                catch (System.TimeoutException e)
                {
                    // Write throws TimeoutException when the port is null, so a lost port counts
                    // as TX_FAIL; any other error counts as UNKNOWN.
                    retVal = COMM_RESULT.TX_FAIL;
                    Debug.LogWarning(e.ToString());
                }
                catch (System.Exception e)
                {
                    retVal = COMM_RESULT.UNKNOWN;
                    Debug.LogWarning(e.ToString());
                }
            }
            threadIsDone = true;
        };
        Thread thread = new Thread(ts);
        thread.IsBackground = true;
        thread.Start();
        while (!threadIsDone)
        {
            yield return null;
        }
        thread.Abort();

        if (retVal == COMM_RESULT.TX_SUCCESS)
        {
            action(bool.TrueString);
        }
        else
        {
            // On failure the input is drained after 4 s before reporting false; only TX_FAIL goes
            // on to OnError, while UNKNOWN just reports false.
            yield return new WaitForSeconds(4);
            DiscardInBuffer(true);
            action(bool.FalseString);
            if (retVal == COMM_RESULT.TX_FAIL)
            {                
                if (MotionCommanderBase.ControllerName == "CM-510" || MotionCommanderBase.ControllerName == "CM-700")
                {
                    WriteLineSafe("go", true); // to init this buffer
                }
                MotionCommanderBase.OnError(retVal);
            }
        }
    }

    public override void SetBaudrate(int baudrate)
    {
        base.SetBaudrate(baudrate);
        // Needs an open port; a null port throws here after the base call has run.
        SerialPortCTRL.port.BaudRate = baudrate;
    }

    public override int GetBaudrate()
    {
        return SerialPortCTRL.port.BaudRate;
    }

    /// <summary>
    /// The log prints buffer.Length even though only count bytes are sent.
    /// </summary>
    public override void Write(byte[] buffer, int count, bool debug = true)
    {
        if (SerialPortCTRL.port == null)
        {
	        throw new TimeoutException();
        }
        if (debug)
        {
            BluetoothLEHardwareInterface.Log("Write : " + buffer.Length + " : " + GetLogString(buffer));
        }
        SerialPortCTRL.port.Write(buffer, 0, count);
    }

    public override void Write(string data, bool debug = true)
    {
        if (SerialPortCTRL.port == null)
        {
	        throw new TimeoutException();
        }
        if (debug)
        {
            BluetoothLEHardwareInterface.Log("Write : " + data);
        }
        SerialPortCTRL.port.Write(data);
    }

    public override void WriteLine(string data, bool debug = true)
    {
        if (SerialPortCTRL.port == null)
        {
	        throw new TimeoutException();
        }
        if (debug)
        {
            BluetoothLEHardwareInterface.Log("WriteLine : " + data);
        }
        SerialPortCTRL.port.WriteLine(data);
    }

    /// <summary>
    /// When magicString is set, lowers DTR and sends "CM9X" before reopening. It then closes the
    /// port, ignoring close errors, and waits 0.5 s. Finally it reopens with DTR raised and sends
    /// an empty line; a reopen failure is reported as TX_FAIL.
    /// </summary>
    protected override IEnumerator _ReopenMagicString(bool magicString)
    {
        if (magicString)
        {
            try
            {
                SerialPortCTRL.port.DtrEnable = false;
                Write("CM9X");
            }
            catch (Exception e)
            {
                Debug.LogWarning(e);
            }
        }
        yield return null;
        try { SerialPortCTRL.port.Close(); }
        catch (Exception) { }
        yield return new WaitForSeconds(0.5f);
        try
        {
            SerialPortCTRL.port.Open();
            SerialPortCTRL.port.DtrEnable = true;
            WriteLine(string.Empty);
        }
        catch (Exception)
        {
            MotionCommanderBase.OnError(COMM_RESULT.TX_FAIL);
        }
    }
    #endregion
}
