using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// The link to the robot controller, whatever carries it. Received bytes wait in readBuffer; the
/// exchanges are coroutines that write a request and read the reply from readBuffer within
/// GetReadTimeout() milliseconds. Packets are in the 2.0 format: FF FF FD 00, ID, length (2 bytes),
/// instruction, parameters, CRC-16 (2 bytes); the controller itself is ID 200.
/// </summary>
public abstract class BluetoothBase
{
    public const int ControllerId = 200;
    private const byte BroadcastId = 0xFE;
    private static readonly byte[] Header = { 0xFF, 0xFF, 0xFD, 0x00 };
    private const byte Ping = 0x01, Read = 0x02, WriteData = 0x03, SyncRead = 0x82, SyncWrite = 0x83, Status = 0x55;

    protected MonoBehaviour mono;
    public Queue<byte> readBuffer = new Queue<byte>();
    public bool isDownloadingBigData;
    public bool isEnablingBluetooth;
    public bool isConnectingBluetooth;
    public bool isMicroUSB;

    protected BluetoothBase(MonoBehaviour mono)
    {
        this.mono = mono;
        ReadTimeout = 1000;
        WriteTimeout = 1000;
    }

    public abstract int WriteTimeout { get; set; }
    public abstract int ReadTimeout { get; set; }
    public abstract int BufferCount { get; }
    public abstract bool IsSupportedBLE { get; }
    public abstract bool IsSupportedClassic { get; }
    public abstract void SetBluetoothEnable(bool enable, Action<string> action);
    public abstract string[] DoSearchBluetooth(Action<string> action);
    public abstract IEnumerator DoConnect(string portName, Action<string> action);
    public abstract IEnumerator WaitForInitialized();
    public abstract IEnumerator DoDisconnect();
    public abstract bool IsOpen();
    public abstract IEnumerator DoDownloadBigData(byte[] bigBuffer, Action<string> action, Action<string> progressResult);
    public abstract int GetBaudrate();
    public abstract void Write(byte[] buffer, int count, bool debug = true);
    public abstract void Write(string data, bool debug = true);
    public abstract void WriteLine(string data, bool debug = true);
    protected abstract IEnumerator _ReopenMagicString(bool magicString);

    public virtual void SetBaudrate(int baudrate)
    {
        Debug.Log("Baudrate : " + baudrate);
    }

    public int GetReadTimeout() { return ReadTimeout; }
    public void SetReadTimeout(int timeout) { ReadTimeout = timeout; }
    public int GetWriteTimeout() { return WriteTimeout; }
    public void SetWriteTimeout(int timeout) { WriteTimeout = timeout; }

    public string GetLogString(byte[] buffer)
    {
        return BitConverter.ToString(buffer).Replace('-', ' ');
    }

    public static void PrintData(string title, int[] data)
    {
        Debug.Log(title + " : " + string.Join(",", data.Select(d => d.ToString()).ToArray()));
    }

    public static void PrintData(int[] data)
    {
        PrintData("Data", data);
    }

    /// <summary>
    /// Drops what was received and not yet read.
    /// </summary>
    public void DiscardInBuffer(bool debug)
    {
        if (debug && readBuffer.Count > 0)
        {
            Debug.Log("Discard : " + readBuffer.Count + " bytes");
        }
        readBuffer.Clear();
    }

    public bool WriteLineSafe(string data, bool debug)
    {
        try
        {
            WriteLine(data, debug);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning(e.Message);
            return false;
        }
    }

    public bool WriteSafe(byte[] buffer, int count, bool debug)
    {
        try
        {
            Write(buffer, count, debug);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning(e.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads text until it ends with one of the tokens: rxString gets the text, rxIndex (when given)
    /// the token's index. At the timeout rxString is empty and rxIndex -1.
    /// </summary>
    public IEnumerator ReadToAsync(CoroutineString rxString, CoroutineInt rxIndex, string[] tokens)
    {
        StringBuilder text = new StringBuilder();
        rxString.data = string.Empty;
        if (rxIndex != null)
        {
            rxIndex.data = -1;
        }
        float end = Time.time + GetReadTimeout() / 1000f;
        while (Time.time < end)
        {
            while (readBuffer.Count > 0)
            {
                text.Append((char)readBuffer.Dequeue());
                for (int i = 0; i < tokens.Length; i++)
                {
                    if (text.ToString().EndsWith(tokens[i]))
                    {
                        rxString.data = text.ToString();
                        if (rxIndex != null)
                        {
                            rxIndex.data = i;
                        }
                        yield break;
                    }
                }
            }
            yield return null;
        }
    }

    /// <summary>
    /// Reads a text-command controller's pose reply: one line of slots by ID, a number or "----"
    /// for a joint it does not have. Slot i goes to pose.data[i] while the holder has room; "----"
    /// and missing slots leave the holder's value. No reply in time is a read error.
    /// </summary>
    public IEnumerator ReadReturePose(CoroutineIntArray pose)
    {
        CoroutineString line = new CoroutineString();
        yield return mono.StartCoroutine(ReadToAsync(line, null, new string[] { "\n" }));
        if (line.data.Length == 0)
        {
            MotionCommanderBase.OnError(COMM_RESULT.RX_TIMEOUT);
            yield break;
        }
        string[] slots = line.data.Trim().SplitSpace();
        int value;
        for (int id = 0; id < slots.Length && id < pose.data.Length; id++)
        {
            if (int.TryParse(slots[id], out value))
            {
                pose.data[id] = value;
            }
        }
    }

    public IEnumerator ChangeControllerMode(ControllerMode mode)
    {
        yield return mono.StartCoroutine(_ReopenMagicString(mode == ControllerMode.Bootloader));
    }

    /// <summary>
    /// Pings the controller; its answer becomes MotionCommanderBase.controllerPing.
    /// </summary>
    public IEnumerator PingController(CoroutineCommResult commResult)
    {
        CoroutinePingList answers = new CoroutinePingList();
        yield return mono.StartCoroutine(_Ping(commResult, ControllerId, answers));
        if (commResult.data == COMM_RESULT.RX_SUCCESS)
        {
            MotionCommanderBase.controllerPing = answers.data[0];
        }
    }

    /// <summary>
    /// Every device on the bus answers, the controller included.
    /// </summary>
    public IEnumerator BroadcastPing(CoroutineCommResult commResult, CoroutinePingList infoList)
    {
        yield return mono.StartCoroutine(_Ping(commResult, BroadcastId, infoList));
    }

    private IEnumerator _Ping(CoroutineCommResult commResult, int id, CoroutinePingList infoList)
    {
        infoList.data.Clear();
        if (!_Send(commResult, id, Ping, new byte[0]))
        {
            yield break;
        }
        CoroutineByteArray reply = new CoroutineByteArray(0);
        do
        {
            yield return mono.StartCoroutine(_Receive(commResult, reply));
            if (commResult.data == COMM_RESULT.RX_SUCCESS)
            {
                infoList.data.Add(new PingInfo { id = reply.data[4], modelNumber = reply.data[9] | reply.data[10] << 8, firmwareVersion = reply.data[11] });
            }
        }
        while (id == BroadcastId && commResult.data == COMM_RESULT.RX_SUCCESS);
        if (infoList.data.Count > 0)
        {
            commResult.data = COMM_RESULT.RX_SUCCESS;
        }
    }

    public IEnumerator ReadDxlAsync(CoroutineCommResult commResult, int id, int address, int length, CoroutineByteArray rxData)
    {
        if (_Send(commResult, id, Read, AddressAndLength(address, length)))
        {
            CoroutineByteArray reply = new CoroutineByteArray(0);
            yield return mono.StartCoroutine(_Receive(commResult, reply));
            if (commResult.data == COMM_RESULT.RX_SUCCESS)
            {
                Array.Copy(reply.data, 9, rxData.data, 0, Math.Min(length, reply.data.Length - 11));
            }
        }
    }

    public IEnumerator WriteDxlAsnyc(CoroutineCommResult commResult, int id, int address, int length, byte[] data)
    {
        byte[] parameters = new byte[2 + length];
        parameters[0] = Dynamixel.getLowByte(address);
        parameters[1] = Dynamixel.getHighByte(address);
        Array.Copy(data, 0, parameters, 2, length);
        if (_Send(commResult, id, WriteData, parameters))
        {
            yield return mono.StartCoroutine(_Receive(commResult, new CoroutineByteArray(0)));
        }
    }

    public IEnumerator WriteWordDxlAsync(CoroutineCommResult commResult, int id, int address, int value)
    {
        yield return mono.StartCoroutine(WriteDxlAsnyc(commResult, id, address, 2, new byte[] { Dynamixel.getLowByte(value), Dynamixel.getHighByte(value) }));
    }

    /// <summary>
    /// parameters: per servo its ID and byteLength bytes. Nobody answers a sync write, so a sent
    /// packet is TX_SUCCESS.
    /// </summary>
    public IEnumerator SyncWriteAsync(CoroutineCommResult commResult, int address, int byteLength, byte[] parameters)
    {
        byte[] packet = AddressAndLength(address, byteLength).Concat(parameters).ToArray();
        if (_Send(commResult, BroadcastId, SyncWrite, packet))
        {
            commResult.data = COMM_RESULT.TX_SUCCESS;
        }
        yield break;
    }

    /// <summary>
    /// Each ID answers in turn; rxData.data[i] gets the value of ids[i] (little-endian). A missing
    /// answer is RX_TIMEOUT, a damaged one RX_CORRUPT.
    /// </summary>
    public IEnumerator SyncReadAsync(CoroutineCommResult commResult, int address, int byteLength, int[] ids, CoroutineIntArray rxData)
    {
        byte[] packet = AddressAndLength(address, byteLength).Concat(ids.Select(i => (byte)i)).ToArray();
        if (!_Send(commResult, BroadcastId, SyncRead, packet))
        {
            yield break;
        }
        COMM_RESULT result = COMM_RESULT.RX_SUCCESS;
        CoroutineByteArray reply = new CoroutineByteArray(0);
        for (int n = 0; n < ids.Length; n++)
        {
            yield return mono.StartCoroutine(_Receive(commResult, reply));
            if (commResult.data != COMM_RESULT.RX_SUCCESS)
            {
                result = commResult.data;
                continue;
            }
            int index = Array.IndexOf(ids, (int)reply.data[4]);
            if (index >= 0)
            {
                rxData.data[index] = 0;
                for (int b = 0; b < byteLength; b++)
                {
                    rxData.data[index] |= reply.data[9 + b] << (8 * b);
                }
            }
        }
        commResult.data = result;
    }

    /// <summary>
    /// The parameters that start a read, sync read or sync write: address and length, little-endian.
    /// </summary>
    private static byte[] AddressAndLength(int address, int length)
    {
        return new byte[] { Dynamixel.getLowByte(address), Dynamixel.getHighByte(address), Dynamixel.getLowByte(length), Dynamixel.getHighByte(length) };
    }

    /// <summary>
    /// Writes an instruction packet; a failed write is TX_FAIL.
    /// </summary>
    private bool _Send(CoroutineCommResult commResult, int id, byte instruction, byte[] parameters)
    {
        byte[] packet = MakePacket((byte)id, instruction, parameters);
        commResult.data = WriteSafe(packet, packet.Length, false) ? COMM_RESULT.TX_SUCCESS : COMM_RESULT.TX_FAIL;
        return commResult.data == COMM_RESULT.TX_SUCCESS;
    }

    /// <summary>
    /// Reads one status packet whole into reply.data (header to CRC): RX_TIMEOUT when it does not
    /// come in time, RX_CORRUPT when its CRC or instruction is wrong.
    /// </summary>
    private IEnumerator _Receive(CoroutineCommResult commResult, CoroutineByteArray reply)
    {
        List<byte> packet = new List<byte>();
        float end = Time.time + GetReadTimeout() / 1000f;
        commResult.data = COMM_RESULT.RX_TIMEOUT;
        while (Time.time < end)
        {
            while (readBuffer.Count > 0)
            {
                packet.Add(readBuffer.Dequeue());
                // Bytes before the header are dropped.
                if (packet.Count <= 4 && packet[packet.Count - 1] != Header[packet.Count - 1])
                {
                    packet.Clear();
                }
                if (packet.Count >= 7 && packet.Count == 7 + (packet[5] | packet[6] << 8))
                {
                    reply.data = packet.ToArray();
                    int crc = Crc16(reply.data, reply.data.Length - 2);
                    bool intact = reply.data[7] == Status && reply.data[reply.data.Length - 2] == (crc & 0xFF) && reply.data[reply.data.Length - 1] == crc >> 8;
                    commResult.data = intact ? COMM_RESULT.RX_SUCCESS : COMM_RESULT.RX_CORRUPT;
                    yield break;
                }
            }
            yield return null;
        }
    }

    public static byte[] MakePacket(byte id, byte instruction, byte[] parameters)
    {
        int length = parameters.Length + 3;
        byte[] packet = Header.Concat(new byte[] { id, (byte)(length & 0xFF), (byte)(length >> 8), instruction }).Concat(parameters).Concat(new byte[2]).ToArray();
        int crc = Crc16(packet, packet.Length - 2);
        packet[packet.Length - 2] = (byte)(crc & 0xFF);
        packet[packet.Length - 1] = (byte)(crc >> 8);
        return packet;
    }

    /// <summary>
    /// CRC-16 of the packet format (polynomial 0x8005, start 0), over the first count bytes.
    /// </summary>
    public static int Crc16(byte[] data, int count)
    {
        int crc = 0;
        for (int i = 0; i < count; i++)
        {
            crc ^= data[i] << 8;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x8005) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
        }
        return crc;
    }
}
