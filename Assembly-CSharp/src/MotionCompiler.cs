using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// What the commanders need of the motion compiler: model names, page storage, the .bin path and
/// the pose markers. ZeroPose and InvalidPose are fresh arrays, since callers write into them.
/// </summary>
public static class MotionCompiler
{
    public const int MotorInvalidState = -1;
    public const int MotorTorqueOff = -2;
    public const int JointSlots = 26;

    /// <summary>
    /// The last page the compiled motion uses; the compiler sets it.
    /// </summary>
    public static int lastValidPageNumber;

    private static readonly Dictionary<int, string> models = new Dictionary<int, string>
    {
        { 12, "AX-12" }, { 18, "AX-18" }, { 29, "MX-28" }, { 310, "MX-64" }, { 350, "XL-320" },
        { 400, "OpenCM9.04" }, { 401, "CM-530" }, { 402, "CM-200" }, { 403, "CM-510" }, { 404, "CM-700" }, { 405, "CM-5" }
    };

    public static string BinPath
    {
        get { return Path.Combine(Application.persistentDataPath, "Motion.bin"); }
    }

    public static int[] ZeroPose
    {
        get { return new int[JointSlots]; }
    }

    public static int[] InvalidPose
    {
        get
        {
            int[] pose = new int[JointSlots];
            for (int i = 0; i < pose.Length; i++)
            {
                pose[i] = MotorInvalidState;
            }
            return pose;
        }
    }

    /// <summary>
    /// The part's name by its model number; -1 (a controller that does not tell) gives "Motor", and
    /// an unknown model an empty name.
    /// </summary>
    public static string GetModelName(int id, int modelNumber)
    {
        string name;
        if (modelNumber == -1)
        {
            return "Motor";
        }
        return models.TryGetValue(modelNumber, out name) ? name : string.Empty;
    }

    /// <summary>
    /// Motion pages of 512 bytes that the controller's download area holds.
    /// </summary>
    public static int GetPageStorage(string controllerName)
    {
        return controllerName == "OpenCM9.04" ? 64 : 128;
    }
}
