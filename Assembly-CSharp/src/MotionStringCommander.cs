/*
 * Drives the controller through text commands sent over Bluetooth. Edit mode and downloads are
 * requested from PlatformPluginsManager, which also supplies the controller name, version and
 * joint entries that _Checkjoint turns into Joints. Poses, offsets and torque are single lines
 * such as go, Get, OGet, OSet, on and off, each followed by a reply read through ReadReturePose.
 * Replies are read into arrays indexed by joint slot and copied out in the caller's id order. Play
 * downloads the motion and sends play 2, stop sends one 0x1B byte, and exit sends a blank line.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Text;
using UnityEngine;

public class MotionStringCommander : MotionCommanderBase 
{
  private static MotionStringCommander _instance = null;
  /// <summary>
  /// Same lookup as the packet commander: the cached instance, else FindObjectOfType, else a logged
  /// error and null.
  /// </summary>
  public static MotionStringCommander Instance
  {
    get
    {
      if (_instance == null)
      {
        _instance = FindObjectOfType(typeof(MotionStringCommander)) as MotionStringCommander;
        if (_instance == null)
        {
          Debug.LogError("Problem during the creation of " + typeof(MotionStringCommander).ToString());
        }
      }
      return _instance;
    }
  }

  #region 편집 진입/나옴
  protected override IEnumerator OnStartEditing()
  {
    yield return StartCoroutine(PlatformPluginsManager.Instance.RequestStartStringEdit());
    // On success, name and version come from entries 0 and 1 of ControllerInfo and Joints is
    // rebuilt from JointsInfo; on failure both names are emptied.
    if (PlatformPluginsManager.Instance.IsSucceedStartStringEdit)
    {
      ControllerName = PlatformPluginsManager.Instance.ControllerInfo[0];
      VersionName = PlatformPluginsManager.Instance.ControllerInfo[1];
      _Checkjoint(PlatformPluginsManager.Instance.JointsInfo);
      _enteringEditModeInSucceed = true;
    }
    else
    {
      ControllerName = string.Empty;
      VersionName = string.Empty;
      _enteringEditModeInSucceed = false;
    }
  }
  protected override IEnumerator OnExitEditing()
  {
    yield return StartCoroutine(PlatformPluginsManager.Instance.RequestExitStringEdit());
  }
  #endregion

  #region 다운로드 진입/나옴

  protected override IEnumerator OnStartDownloading()
  {
    yield return StartCoroutine(PlatformPluginsManager.Instance.RequestStartStringDownload());

    _enteringBootloaderIsSucceed = PlatformPluginsManager.Instance.IsSucceedStartStringDownload;
  }
  protected override IEnumerator OnExitDownloading()
  {
    yield return StartCoroutine(PlatformPluginsManager.Instance.RequestExitStringDownload());
    _enteringBootloaderIsSucceed = PlatformPluginsManager.Instance.IsSucceedExitStringDownload;
  }
  #endregion

  protected override IEnumerator OnRPlay(System.IO.MemoryStream stream, int pageCount)
  {
    // play 2 is sent only when the download succeeded, and success means only that the line was
    // written; no reply is read.
    yield return StartCoroutine(OnDownload(stream, 2, pageCount, 0.0f));

    IsBusy = true;
    if (_pageDownloadIsSucceed)
    {
      if (PlatformPluginsManager.bluetooth.WriteLineSafe("play 2", true))
      {
        if (onRPlay != null)
          onRPlay();
      }
      else
      {
        OnError(COMM_RESULT.TX_FAIL);
      }
    }
    IsBusy = false;
  }

  protected override IEnumerator OnRStop()
  {
    IsBusy = true;
    // Stop is the single byte 0x1B, logged only when the plugin manager's debugNow is on.
    if (PlatformPluginsManager.bluetooth.WriteSafe(new byte[]{ 0x1B }, 1,
      PlatformPluginsManager.Instance.debugNow))
    {
      if (onRStop != null)
        onRStop();
    }
    else
    {
      OnError(COMM_RESULT.TX_FAIL);
    }
    IsBusy = false;
    yield break;
  }

  protected override IEnumerator OnRExit()
  {
    IsBusy = true;
    if (PlatformPluginsManager.bluetooth.WriteLineSafe("", true))
    {
      if (onRExit != null)
        onRExit();
    }
    else
    {
      OnError(COMM_RESULT.TX_FAIL);
    }
    IsBusy = false;
    yield break;
  }

  #region Set/Get Motion
  public override IEnumerator SetPose(int[] ids, int[] pose, CoroutineIntArray returnPose)
  {
    // Slots start from the MotionCompiler.InvalidPose values and only the given ids are
    // overwritten; every slot below zero is sent as ----, so the line always lists JointSlots
    // values, e.g. go 512 ---- 300 for three slots.
    int[] sendPose = MotionCompiler.InvalidPose;
    CoroutineIntArray received = new CoroutineIntArray(MotionCompiler.InvalidPose);

    for (int i = 0; i < ids.Length; i++)
    {
      sendPose[ids[i]] = pose[i];
    }

    StringBuilder command = new StringBuilder("go");
    for (int i = 0; i < MotionCompiler.JointSlots; i++)
    {
      if (sendPose[i] < 0)
      {
        command.Append(" ----");
      }
      else
      {
        command.Append(" " + sendPose[i]);
      }
    }

    // The reply is read with a 1500 ms timeout after stale input is discarded; a failed write is
    // reported, but the reply is still awaited.
    PlatformPluginsManager.bluetooth.SetReadTimeout(1500);
    PlatformPluginsManager.bluetooth.DiscardInBuffer(false);

    if (!PlatformPluginsManager.bluetooth.WriteLineSafe(command.ToString(), debugNow))
    {
      OnError(COMM_RESULT.TX_FAIL);
    }

    yield return StartCoroutine(PlatformPluginsManager.bluetooth.ReadReturePose(received));

    for (int i = 0; i < ids.Length; i++)
    {
      // received is indexed by joint slot and copied into returnPose in the caller's order, so
      // returnPose.data must hold at least ids.Length entries.
      returnPose.data[i] = received.data[ids[i]];
    }
  }

  public override IEnumerator GetPose(int[] ids,  CoroutineIntArray returnPose)
  {
    CoroutineIntArray received = new CoroutineIntArray(MotionCompiler.InvalidPose);

    PlatformPluginsManager.bluetooth.SetReadTimeout(1500);
    PlatformPluginsManager.bluetooth.DiscardInBuffer(false);

    if (!PlatformPluginsManager.bluetooth.WriteLineSafe("Get", debugNow))
    {
      OnError(COMM_RESULT.TX_FAIL);
    }

    yield return StartCoroutine(PlatformPluginsManager.bluetooth.ReadReturePose(received));

    for (int i = 0; i < ids.Length; i++)
    {
      returnPose.data[i] = received.data[ids[i]];
    }
  }
  #endregion



  #region Protected Methods
  public override IEnumerator SetOffset(int[] ids, int[] offsetPose)
  {
    CoroutineIntArray received = new CoroutineIntArray(1);

    PlatformPluginsManager.bluetooth.SetReadTimeout(1500);
    PlatformPluginsManager.bluetooth.DiscardInBuffer(false);

    for (int i = 0; i < ids.Length; i++)
    {
      received.data[0] = 0;
      int id = ids[i];
      // Negative offsets use the 1024-minus-value form, e.g. -5 for id 3 is sent as OSet 3 1029; a
      // joint whose encoded value equals the last written one is skipped.
      int binary = (offsetPose[i] < 0) ? 1024 - offsetPose[i] : offsetPose[i];

      if (prevOffset[id] == binary)
      {
        continue;
      }
      bool written = PlatformPluginsManager.bluetooth.WriteLineSafe(string.Format("{0} {1:d} {2:d}", "OSet", id, binary), true);
      if (!written)
      {
        OnError(COMM_RESULT.TX_FAIL);
      }

      // The reply is awaited before the next OSet so commands do not overlap; only a written value
      // is cached.
      yield return StartCoroutine(PlatformPluginsManager.bluetooth.ReadReturePose(received));
      if (written)
        prevOffset[id] = binary;
    }
  }


  public override IEnumerator GetOffset(int[] ids, CoroutineIntArray pose)
  {
    CoroutineIntArray received = new CoroutineIntArray(MotionCompiler.ZeroPose);

    PlatformPluginsManager.bluetooth.SetReadTimeout(1500);
    PlatformPluginsManager.bluetooth.DiscardInBuffer(false);

    if (!PlatformPluginsManager.bluetooth.WriteLineSafe("OGet", debugNow))
    {
      OnError(COMM_RESULT.TX_FAIL);
    }

    yield return StartCoroutine(PlatformPluginsManager.bluetooth.ReadReturePose(received));

    // Slots not filled by the reply keep the ZeroPose values; values are copied by id into the
    // caller's order.
    for (int i = 0; i < ids.Length; i++)
    {
      pose.data[i] = received.data[ids[i]];
    }
  }
  #endregion


  public override IEnumerator TorqueOnOff(int[] ids, bool onOff, CoroutineIntArray retVal)
  {
    // Builds, for example, on 1 2 3 for ids 1, 2, 3; the reply is read straight into retVal
    // without the per-id copy that GetPose does.
    StringBuilder command = new StringBuilder(onOff ? "on" : "off");
    for (int i = 0; i < ids.Length; i++)
    {
      command.Append(" " + ids[i]);
    }

    PlatformPluginsManager.bluetooth.SetReadTimeout(1500);
    PlatformPluginsManager.bluetooth.DiscardInBuffer(false);

    if (!PlatformPluginsManager.bluetooth.WriteLineSafe(command.ToString(), debugNow))
    {
      OnError(COMM_RESULT.TX_FAIL);
    }

    yield return StartCoroutine(PlatformPluginsManager.bluetooth.ReadReturePose(retVal));
  }

  /// <summary>
  /// Last encoded offset written per joint id, starting from the InvalidPose values, so a joint is
  /// resent only when its encoded value changes.
  /// </summary>
  private int[] prevOffset = MotionCompiler.InvalidPose;

  public bool debugNow = false;

  /// <summary>
  /// Rebuilds Joints from entries split with Tool.SplitColon; an entry whose first part is not a
  /// number is skipped. The second part is cut to three characters before Int32.Parse, e.g. 1234
  /// gives model 123. When ControllerName matches the name tested below, -1 replaces the model
  /// number.
  /// </summary>
  private void _Checkjoint(string[] responseCommand)
  {
    Joints.Clear();
    foreach (string value in responseCommand)
    {
      string[] splitdata = Tool.SplitColon(value);

      int id = -1;
      if (Int32.TryParse(splitdata[0], out id))
      {
        if (splitdata[1].Length > 3)
        {
          splitdata[1] = splitdata[1].Remove(3);
        }
        int modelnumber = Int32.Parse(splitdata[1]);

        string partName = MotionCommanderBase.ControllerName == "CM-200" ? MotionCompiler.GetModelName(id, -1) : MotionCompiler.GetModelName(id, modelnumber);
        if (!string.IsNullOrEmpty(partName) && id < MotionCompiler.JointSlots)
        {
          Joints.Add(new Motion2.Joint(id, partName));
        }
      }
    }
    Debug.Log(MotionCommanderBase.ControllerName + " - Find Joint Count : " + Joints.Count);
  }
}
