/*
 * Drives a controller and its joints over Bluetooth with binary Dynamixel packets. Entering edit
 * mode pings the controller and broadcasts a ping to find the joints. It then builds the sorted
 * Joints list and the static idMask of reachable ids. Pose, speed and torque writes go through
 * SetValues as sync writes, and GetPose reads through _GetValues with up to three tries; both skip
 * ids missing from idMask. The static presentPosition cache, indexed by joint id, is filled by
 * GetPose and SetPose and gives SetPose the start positions it turns into per-joint speeds.
 * Offsets travel as one block of two bytes per joint slot at controller address 100, and play,
 * stop and exit are word writes of 2, -1 and 0 at address 66.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;

public class MotionPacketCommander : MotionCommanderBase
{
  private static MotionPacketCommander _instance = null;
  /// <summary>
  /// Returns the cached instance, or on first use searches the scene with FindObjectOfType; if none
  /// exists it logs an error and returns null, and the next access searches again.
  /// </summary>
  public static MotionPacketCommander Instance
  {
    get
    {
      if (_instance == null)
      {
        _instance = FindObjectOfType(typeof(MotionPacketCommander)) as MotionPacketCommander;
        if (_instance == null)
        {
          Debug.LogError("Problem during the creation of " + typeof(MotionPacketCommander).ToString());
        }
      }
      return _instance;
    }
  }

  #region 편집 진입/나옴
  protected override IEnumerator OnStartEditing()
  {
    // A blank line is sent first; a failed send is reported through OnError but the coroutine
    // keeps going, and the two 0.25 s pauses around DiscardInBuffer let late bytes arrive and be
    // dropped before the ping.
    if (!PlatformPluginsManager.bluetooth.WriteLineSafe("", true))
    {
      OnError(COMM_RESULT.TX_FAIL);
    }
    yield return new WaitForSeconds(0.25f);
    PlatformPluginsManager.bluetooth.DiscardInBuffer(true);
    yield return new WaitForSeconds(0.25f);

    CoroutineCommResult commResult = new CoroutineCommResult();
    // The controller is pinged only when no usable ping result is held (null or id -1); otherwise
    // the held ping supplies name and version, and the result is set to RX_SUCCESS so that the
    // device search below still runs.
    if (controllerPing == null || controllerPing.id == -1)
    {
      yield return StartCoroutine(PlatformPluginsManager.bluetooth.PingController(commResult));
      if (commResult.data == COMM_RESULT.RX_SUCCESS)
      {
        // Name and version are read from controllerPing only when the ping reply was RX_SUCCESS.
        ControllerName = MotionCompiler.GetModelName(controllerPing.id, controllerPing.modelNumber);
        VersionName = controllerPing.firmwareVersion.ToString();
      }
    }
    else
    {
      ControllerName = MotionCompiler.GetModelName(controllerPing.id, controllerPing.modelNumber);
      VersionName = controllerPing.firmwareVersion.ToString();
      commResult.data = COMM_RESULT.RX_SUCCESS;
    }
    Debug.Log("1/2.SearchController : " + commResult);

    if (commResult.data == COMM_RESULT.RX_SUCCESS)
    {
      yield return new WaitForSeconds(0.5f);
      CoroutinePingList infoList = new CoroutinePingList();
      // commResult now reflects this broadcast, so a failed search clears the success flag below
      // even though the controller ping succeeded.
      yield return StartCoroutine(PlatformPluginsManager.bluetooth.BroadcastPing(commResult, infoList));
      Debug.Log("Searched Device Count : " + infoList.data.Count);
      if (commResult.data == COMM_RESULT.RX_SUCCESS)
      {
        foreach (PingInfo p in infoList.data)
        {
          // The controller answers the broadcast too and is skipped; a device becomes a joint only
          // if its id and model map to a non-empty name and the id is below JointSlots.
          if(p.id == BluetoothBase.ControllerId)
           continue;
          string partName = MotionCompiler.GetModelName(p.id, p.modelNumber);
          if (!string.IsNullOrEmpty(partName) && p.id < MotionCompiler.JointSlots)
          {
            Joints.Add(new Motion2.Joint(p.id, partName));
          }
          Debug.LogWarning("partName : " + partName);
        }
        
        // Joints are kept in ascending id order, e.g. ids found as 5, 1, 3 end up as 1, 3, 5, so
        // idMask built next follows the same order.
        Joints.Sort(delegate (Motion2.Joint joint1, Motion2.Joint joint2)
        {
          return joint1.id.CompareTo(joint2.id);
        });
        // idMask is the filter that _GetUsableIDs, MakeByteParameters and MakeWordParameters use,
        // so ids of devices not found here are silently left out of later reads and writes.
        idMask = new int[Joints.Count];
        for (int i = 0; i < Joints.Count; i++)
        {
          idMask[i] = (byte)Joints[i].id;
        }
      }
      Debug.Log("2/2.SearchDevice : " + commResult);

      if (commResult.data == COMM_RESULT.RX_SUCCESS)
      {
        _enteringEditModeInSucceed = true;
      }
      else
      {
        _enteringEditModeInSucceed = false;
      }
      yield return null;
    }
    else if (PlatformPluginsManager.IsMobile)
    {
      Debug.Log("컨트롤러 못찾음 : " + commResult);
    }
  }

  protected override IEnumerator OnExitEditing()
  {
    yield return StartCoroutine(PlatformPluginsManager.bluetooth.ChangeControllerMode(ControllerMode.Manager));
  }
  #endregion

  #region 다운로드 진입/나옴

  protected override IEnumerator OnStartDownloading()
  {
    // After a 0.2 s pause, stale input is dropped and the controller is switched to Bootloader
    // mode, and only then is the packet download requested; the outcome is copied from the plugin
    // manager's flag.
    yield return new WaitForSeconds(0.2f);

    PlatformPluginsManager.bluetooth.DiscardInBuffer(true);
    Debug.Log("@@ DiscardBuffer");
    yield return StartCoroutine(PlatformPluginsManager.bluetooth.ChangeControllerMode(ControllerMode.Bootloader));
    yield return StartCoroutine(PlatformPluginsManager.Instance.RequestStartPacketDownload());

    _enteringBootloaderIsSucceed = PlatformPluginsManager.Instance.IsSucceedStartPacketDownload;
  }
  protected override IEnumerator OnExitDownloading()
  {
    yield return StartCoroutine(PlatformPluginsManager.Instance.RequestExitPacketDownload());
    // The exit result is stored in the same flag that OnStartDownloading sets, so after exiting it
    // tells whether leaving succeeded.
    _enteringBootloaderIsSucceed = PlatformPluginsManager.Instance.IsSucceedExitPacketDownload;
    yield return new WaitForSeconds(0.1f);
  }
  #endregion

  protected override IEnumerator OnRPlay(System.IO.MemoryStream stream, int pageCount)
  {
    // The motion stream is downloaded first; IsBusy is raised only afterwards, and play is sent
    // only if that download set _pageDownloadIsSucceed.
    yield return StartCoroutine(OnDownload(stream, 2, pageCount, 0.05f));

    IsBusy = true;
    if (_pageDownloadIsSucceed)
    {
      CoroutineCommResult commResult = new CoroutineCommResult();
      CoroutineString rxString = new CoroutineString();

      Debug.LogWarning("RPLAY PACKET !!");
      // Play is the value 2 written as a word to address 66 of the controller.
      yield return StartCoroutine(PlatformPluginsManager.bluetooth.WriteWordDxlAsync(commResult, BluetoothBase.ControllerId, 66, 2));
      Debug.LogWarning("  - Sended!!");

      if (commResult.data == COMM_RESULT.TX_FAIL)
      {
        OnError(COMM_RESULT.TX_FAIL);
      }
      else
      {
        PlatformPluginsManager.bluetooth.SetReadTimeout(4000);
        // With a 4000 ms read timeout, the reply is read up to the text MTN.
        yield return StartCoroutine(PlatformPluginsManager.bluetooth.ReadToAsync(rxString, null, new string[] { "MTN" }));
        Debug.LogWarning("rxString.data : " + rxString.data);

        // commResult still holds the result of the word write, so either an RX_SUCCESS reply to it
        // or any received text counts as a started motion.
        if (commResult.data == COMM_RESULT.RX_SUCCESS || !string.IsNullOrEmpty(rxString.data) )
        {
          MotionCommanderBase.ReadErrorCount = 0;
          PlatformPluginsManager.bluetooth.DiscardInBuffer(true);
          if (onRPlay != null)
            onRPlay();
        }
        else
        {
          OnError(COMM_RESULT.TX_FAIL);
        }
      }
    }
    IsBusy = false;
  }

  protected override IEnumerator OnRStop()
  {
    Debug.Log("OnRStop"); 
    IsBusy = true;
    CoroutineCommResult commResult = new CoroutineCommResult();
    // Stop writes -1 to the same address 66; success needs an RX_SUCCESS reply, and any other
    // result, including a send failure, is passed to OnError unchanged.
    yield return StartCoroutine(PlatformPluginsManager.bluetooth.WriteWordDxlAsync(commResult, BluetoothBase.ControllerId, 66, -1));

    if (commResult.data == COMM_RESULT.RX_SUCCESS)
    {
      MotionCommanderBase.ReadErrorCount = 0;
      PlatformPluginsManager.bluetooth.DiscardInBuffer(true);
      if (onRStop != null)
        onRStop();
    }
    else
    {
      OnError(commResult.data);
    }
    IsBusy = false;
  }
  protected override IEnumerator OnRExit()
  {
    IsBusy = true;
    CoroutineCommResult commResult = new CoroutineCommResult();
    // Exit writes 0 to address 66 and follows the same success path as OnRStop.
    yield return StartCoroutine(PlatformPluginsManager.bluetooth.WriteWordDxlAsync(commResult, BluetoothBase.ControllerId, 66, 0));

    if (commResult.data == COMM_RESULT.RX_SUCCESS)
    {
      MotionCommanderBase.ReadErrorCount = 0;
      PlatformPluginsManager.bluetooth.DiscardInBuffer(true);
      if (onRExit != null)
        onRExit();
    }
    else
    {
      OnError(commResult.data);
    }
    IsBusy = false;
  }
  public override IEnumerator TorqueOnOff(int[] ids, bool onOff, CoroutineIntArray retVal)
  {
    CoroutineCommResult commResult = new CoroutineCommResult();
    // Every listed id gets the same flag, 1 for on and 0 for off, sent as one-byte torque writes.
    int[] torqueEnables = new int[ids.Length];
    for (int i = 0; i < ids.Length; i++)
    {
      torqueEnables[i] = onOff ? 1 : 0;
    }
    yield return StartCoroutine(_SetTorque(ids, torqueEnables, commResult));

    // A sync write reports TX_SUCCESS rather than RX_SUCCESS; on success the positions are read
    // back, and when torque was turned off each entry is replaced with MotorTorqueOff.
    if (commResult.data == COMM_RESULT.TX_SUCCESS)
    {
      yield return StartCoroutine(GetPose(ids, retVal));
      for (int i = 0; i < ids.Length; i++)
      {
        if (!onOff)
        {
          retVal.data[i] = MotionCompiler.MotorTorqueOff;
        }
      }
    }
    else
    {
      OnError(COMM_RESULT.TX_FAIL); 
    }
  }
  /// <summary>
  /// Last known position per joint id, shared by all instances and sized JointSlots; GetPose stores
  /// what it read and SetPose what it sent, so every id must be below JointSlots.
  /// </summary>
  private static int[] presentPosition = new int[MotionCompiler.JointSlots];
  #region Set/Get Motion
  public override IEnumerator SetPose(int[] ids, int[] pose, CoroutineIntArray returnPose)
  {
    CoroutineCommResult commResult = new CoroutineCommResult();
    int[] speed = new int[ids.Length];

    // Start positions come from the cache, not from the motors, so a joint never read or set since
    // startup starts from 0.
    List<int> presentPos = new List<int>();
    for (int i = 0; i < ids.Length; i++)
    {
      presentPos.Add(presentPosition[ids[i]]);
    }
    returnPose.data = presentPos.ToArray();
    GUIMain.Main.ProcessOffset(ids, returnPose.data, false);
    for (int i = 0; i < speed.Length; i++)
    {
      // Example: a move of 400 gives 400 >> 2 = 100; with resolution 1024 the factor is 1 and the
      // speed is 100; with resolution 4096 the factor is 1/4 and the speed is 25.
      int distance = Mathf.Abs(returnPose.data[i] - pose[i]);
      distance = distance >> 2;
      // Short moves are floored at 32 before scaling, e.g. a move of 40 gives 10, is raised to 32,
      // then becomes 8 at resolution 4096.
      if (distance < 32)
        distance = 32;
      int idx = GUIMain.Main.modelController.MainModel.GetJointIndex(ids[i]);
      int resolution = GUIMain.Main.modelController.MainModel.Resolutions[idx];
      float resolutionFactor = 1024f / resolution;
      distance = (int)(distance * resolutionFactor);
      speed[i] = distance;
    }

    // Speeds are written before goal positions so that each joint moves at its new speed; if the
    // speed write fails, no positions are sent.
    yield return StartCoroutine(_SetSpeed(ids, speed, commResult));

    if (commResult.data == COMM_RESULT.TX_SUCCESS)
    {
      // _SetPose runs ProcessOffset with true on pose in place, and pose then becomes
      // returnPose.data, so the caller's array is changed and handed back; joints whose cached
      // position was MotorInvalidState are marked invalid in it.
      yield return StartCoroutine(_SetPose(ids, pose, commResult));
      if (commResult.data == COMM_RESULT.TX_SUCCESS)
      {
        for (int i = 0; i < returnPose.data.Length; i++)
        {
          if (returnPose.data[i] == MotionCompiler.MotorInvalidState)
          {
            pose[i] = MotionCompiler.MotorInvalidState;
          }
        }
        returnPose.data = pose;
        GUIMain.Main.ProcessOffset(ids, returnPose.data, false);
      }
      else
      {
        OnError(commResult.data);
      }
    }
    else
    {
      OnError(commResult.data);
    }
    // This runs on failure too, when returnPose still holds the values derived from the cache
    // above.
    for (int i = 0; i < ids.Length; i++)
    {
      presentPosition[ids[i]] = returnPose.data[i];
    }
  }

  protected IEnumerator _SetPose(int[] ids, int[] pose, CoroutineCommResult commResult)
  {
    if (debugNow)
    {
      Debug.Log("WRITE - Pose");
    }
    // ProcessOffset with true changes pose in place before the two-byte goal positions are sync
    // written.
    GUIMain.Main.ProcessOffset(ids, pose, true);
    yield return StartCoroutine(SetValues(ids, 2, (byte)Address_Dynamixel.GOAL_POSITION, pose, commResult));
  }

  protected IEnumerator _SetSpeed(int[] ids, int[] speed, CoroutineCommResult commResult)
  {
    if (debugNow)
    {
      Debug.Log("WRITE - Speed");
    }
    yield return StartCoroutine(SetValues(ids, 2, (byte)Address_Dynamixel.MOVING_SPEED, speed, commResult));
  }

  protected IEnumerator _SetTorque(int[] ids, int[] torque, CoroutineCommResult commResult)
  {
    if (debugNow)
    {
      Debug.Log("WRITE - Torque");
    }
    // Torque enable is one byte, so SetValues builds id and byte pairs instead of id and word
    // triples.
    yield return StartCoroutine(SetValues(ids, 1, (byte)Address_Dynamixel.TORQUE_ENABLE, torque, commResult));
  }

  public override IEnumerator GetPose(int[] ids, CoroutineIntArray returnPose)
  {
    if (debugNow)
    {
      Debug.Log("READ - Pose");
    }
    // Positions are read from the GOAL_POSITION address, two bytes per joint; ids outside idMask
    // come back as MotorInvalidState, and that marker is also stored in the cache.
    yield return StartCoroutine(_GetValues(ids, 2, (byte)Address_Dynamixel.GOAL_POSITION, returnPose));
    GUIMain.Main.ProcessOffset(ids, returnPose.data, false);

    for (int i = 0; i < ids.Length; i++)
    {
      presentPosition[ids[i]] = returnPose.data[i];
    }
  }
  #endregion

  public IEnumerator SetValues(int[] ids, int byteLength, int address, int[] data, CoroutineCommResult commResult)
  {
    // Ids missing from idMask are dropped while the parameter block is built, and any byteLength
    // other than 1 is sent as a word.
    byte[] parameters = byteLength == 1 ? MakeByteParameters(ids, data) : MakeWordParameters(ids, data);
    yield return StartCoroutine(PlatformPluginsManager.bluetooth.SyncWriteAsync(commResult , address, byteLength, parameters));
  }

  protected IEnumerator _GetValues(int[] ids, int byteLength, int address, CoroutineIntArray retValue)
  {
    // Only ids present in idMask are read; each slot is preset to MotorInvalidState so that a
    // joint that does not answer keeps that marker.
    int[] usableIds = _GetUsableIDs(ids);
    int tryCount = 0;
    CoroutineCommResult commResult = new CoroutineCommResult();
    CoroutineIntArray rxData = new CoroutineIntArray(usableIds.Length);
    for (int i = 0; i < rxData.data.Length; i++)
    {
      rxData.data[i] = MotionCompiler.MotorInvalidState;
    }
    int frame = Time.frameCount;
    // Up to three sync reads are tried, with a 0.25 s pause before each retry; syncReadTry counts
    // every attempt and syncReadError every retry.
    while (commResult.data != COMM_RESULT.RX_SUCCESS && tryCount < 3)
    {
      if (tryCount > 0)
      {
        yield return new WaitForSeconds(0.25f);
      }
      yield return StartCoroutine(PlatformPluginsManager.bluetooth.SyncReadAsync(commResult, address, byteLength, usableIds, rxData));
      ++tryCount;
      ++PlatformPluginsManager.Instance.syncReadTry;
      if(tryCount> 1 )
      {
        ++PlatformPluginsManager.Instance.syncReadError;
        Debug.Log(PlatformPluginsManager.Instance.syncReadError);
      }
    }
    Debug.LogWarning("##" + tryCount +" : " + (Time.frameCount - frame) + ":" + commResult.data);
    if (commResult.data != COMM_RESULT.RX_SUCCESS)
    {
      Debug.LogWarning(commResult.data + ":" + (Address_Dynamixel)address + ":" + PlatformPluginsManager.bluetooth.GetWriteTimeout());
      // Only the first usable id still holding MotorInvalidState is logged as timed out.
      for (int i = 0; i < usableIds.Length; i++)
      {
        if (rxData.data[i] == MotionCompiler.MotorInvalidState)
        {
          GUIMainBase.Log(GUIMainBase.LogType.Error, string.Format("ID : {0} Time out!" , usableIds[i]));
          break;
        }
      }
    }
    // When ids were filtered, replies are placed back at each id's position in ids and the
    // filtered ones stay invalid, e.g. ids 1, 5, 7 with idMask 1, 7 give value1,
    // MotorInvalidState, value7.
    if (ids.Length != usableIds.Length)
    {
      CoroutineIntArray orderedData = new CoroutineIntArray(ids.Length);
      for (int i = 0; i < orderedData.data.Length; i++)
      {
        orderedData.data[i] = MotionCompiler.MotorInvalidState;
      }
      for (int i = 0; i < usableIds.Length; i++)
      {
        int idx = Array.IndexOf(ids, usableIds[i]);
        if (idx >= 0)
        {
          orderedData.data[idx] = rxData.data[i];
        }
      }
      retValue.data = orderedData.data;
    }
    else
    {
      retValue.data = rxData.data;
    }
    // A final failure goes to OnError; a success resets the shared ReadErrorCount.
    if (commResult.data != COMM_RESULT.RX_SUCCESS)
    {
      OnError(commResult.data);
    }
    else
    {
      MotionCommanderBase.ReadErrorCount = 0;
    }
  }
  #region Protected Methods

  public override IEnumerator SetOffset(int[] ids, int[] offsetPose)
  {
    if (debugNow)
    {
      BluetoothBase.PrintData("Write - Offset", offsetPose);
    }
    int[] encodedOffset = new int[offsetPose.Length];
    // One buffer holds two bytes for every joint slot, low byte at id*2 and high byte at id*2+1;
    // slots not in ids stay zero, and the whole buffer goes to address 100 in one write.
    byte[] txData = new byte[MotionCompiler.JointSlots * 2];
    for (int i = 0; i < ids.Length; i++)
    {
      // Negative offsets are sent as 1024 minus the value, e.g. -5 becomes 1029, while 12 stays
      // 12.
      encodedOffset[i] = (offsetPose[i] < 0) ? 1024 - offsetPose[i] : offsetPose[i];
      txData[ids[i]*2] = Dynamixel.getLowByte(encodedOffset[i]);
      txData[ids[i] * 2 + 1] = Dynamixel.getHighByte(encodedOffset[i]);
    }
    CoroutineCommResult commResult = new CoroutineCommResult();
    yield return StartCoroutine(PlatformPluginsManager.bluetooth.WriteDxlAsnyc(commResult, BluetoothBase.ControllerId, 100, txData.Length ,txData));
    // Only TX_FAIL is reported; other results are not checked.
    if (commResult.data == COMM_RESULT.TX_FAIL)
    {
      OnError(COMM_RESULT.TX_FAIL);
    }
  }

  public override IEnumerator GetOffset(int[] ids, CoroutineIntArray retVal)
  {
    int maxJointCount = MotionCompiler.JointSlots;
    int[] receivedOffset = MotionCompiler.ZeroPose;

    int tryCount = 0;
    CoroutineCommResult commResult = new CoroutineCommResult();
    CoroutineByteArray rxData = new CoroutineByteArray(maxJointCount * 2);
    // Input is discarded once before the reads; then up to three reads of JointSlots*2 bytes from
    // address 100 are tried, with a 0.25 s pause before each retry.
    PlatformPluginsManager.bluetooth.DiscardInBuffer(true);
    while (commResult.data != COMM_RESULT.RX_SUCCESS && tryCount < 3)
    {
      if (tryCount > 0)
      {
        yield return new WaitForSeconds(0.25f);
      }
      yield return StartCoroutine(PlatformPluginsManager.bluetooth.ReadDxlAsync(commResult, BluetoothBase.ControllerId, 100, maxJointCount * 2, rxData));
      ++tryCount;
    }
    // Bytes are decoded little-endian; when every read failed, the error is raised and the caller's
    // offsets are left as they were.
    for (int i = 0; i < maxJointCount; i++)
    {
      receivedOffset[i] = (rxData.data[i*2] & 0xFF) | ((rxData.data[i*2+1] & 0xFF) <<8);
    }

    if (commResult.data != COMM_RESULT.RX_SUCCESS)
    {
      Debug.Log(commResult.data);      
      BluetoothBase.PrintData(receivedOffset);
      OnError(commResult.data);
      yield break;
    }
    BluetoothBase.PrintData(receivedOffset);
    // Values are picked by joint id into the caller's order, so retVal.data must already hold at
    // least ids.Length entries; a value of exactly 1024 is not converted.
    for (int i = 0; i < ids.Length; i++)
    {
      if (receivedOffset[ids[i]] > 1024)
      {
        // A negative offset was sent as 1024 minus the value (see SetOffset), e.g. 1029 is -5.
        receivedOffset[ids[i]] =  1024 - receivedOffset[ids[i]];
      }
      retVal.data[i] = receivedOffset[ids[i]];
    }
    if (debugNow)
    {
      Debug.Log("READ - Offset");
      BluetoothBase.PrintData(retVal.data);
    }
    yield return null;
  }

  /// <summary>
  /// Keeps the ids that appear in idMask, in the caller's order; idMask is assigned only in
  /// OnStartEditing in this class, so that must have run first.
  /// </summary>
  private int[] _GetUsableIDs(int[] ids)
  {
    List<int> retval = new List<int>();
    for (int i = 0; i < ids.Length; i++)
    {
      if (Array.IndexOf(idMask, ids[i]) < 0)
      {
        continue;
      }
      retval.Add(ids[i]);
    }
    return retval.ToArray();
  }

  #endregion

  /// <summary>
  /// Builds id and value pairs keeping only the low byte, e.g. ids 3 and 4 with values 1 and 0 give
  /// 3, 1, 4, 0; an id not in idMask is dropped along with its value.
  /// </summary>
  public byte[] MakeByteParameters(int[] ids, int[] data)
  {
    List<byte> byteTable = new List<byte>();
    for (int i = 0; i < ids.Length; i++)
    {
      if (Array.IndexOf(idMask, ids[i]) < 0)
      {
        continue;
      }
      byteTable.Add((byte)ids[i]);
      byteTable.Add((byte)(data[i] & 0xFF));
    }
    return byteTable.ToArray();
  }

  /// <summary>
  /// Builds triples of id, low byte and high byte, e.g. id 2 with value 512 gives 2, 0, 2; bits
  /// above the lowest 16 are dropped.
  /// </summary>
  public byte[] MakeWordParameters(int[] ids, int[] data)
  {
    List<byte> byteTable = new List<byte>();
    for (int i = 0; i < ids.Length; i++)
    {
      if (Array.IndexOf(idMask, ids[i]) < 0)
      {
        continue;
      }
      byteTable.Add((byte)ids[i]);
      byteTable.Add((byte)(data[i] & 0xFF));
      byteTable.Add((byte)((data[i] & 0xFF00) >> 8));
    }
    return byteTable.ToArray();
  }
  public enum DownloadType
  {
    BootLoader,
    WriteStream
  }
  /// <summary>
  /// Sorted ids of the joints found by OnStartEditing, shared by all instances and used to filter
  /// every read and write list.
  /// </summary>
  static int[] idMask;

  /// <summary>
  /// When true, the write and read helpers log what they send or read.
  /// </summary>
  public bool debugNow = false;
}
