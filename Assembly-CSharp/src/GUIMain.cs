using UnityEngine;

/// <summary>
/// The editor's main screen, as far as the commanders use it: the progress window, the changed
/// state that decides whether a download runs, the joint offsets and the open robot model.
/// </summary>
public class GUIMain : GUIMainBase
{
    public static GUIMain Main
    {
        get { return Instance as GUIMain; }
    }

    /// <summary>
    /// True while the motion differs from what the controller last received.
    /// </summary>
    public static bool IsChanged;
    public static bool IsAutoSynchronizing;

    public UIProgressWindow progressWindow;
    public ModelController modelController = new ModelController();
    public int PageStorage;

    /// <summary>
    /// Offset of each joint by ID, added to a pose on its way to the robot.
    /// </summary>
    public int[] offsets = MotionCompiler.ZeroPose;

    protected override void OnAwake()
    {
        base.OnAwake();
        GameObject view = new GameObject("ProgressWindow");
        progressWindow = view.AddComponent<UIProgressWindow>();
        progressWindow.titleText = view.AddComponent<UILabel>();
        progressWindow.contentLabel = view.AddComponent<UILabel>();
        view.SetActive(false);
    }

    /// <summary>
    /// Marks the motion as changed: something the sender did needs a new download.
    /// </summary>
    public static void CheckChangedState(GameObject sender)
    {
        IsChanged = true;
    }

    /// <summary>
    /// Adds the joints' offsets to the pose (toRobot) or takes them away; markers below 0 stay.
    /// </summary>
    public void ProcessOffset(int[] ids, int[] pose, bool toRobot)
    {
        for (int i = 0; i < ids.Length; i++)
        {
            if (pose[i] >= 0)
            {
                pose[i] += toRobot ? offsets[ids[i]] : -offsets[ids[i]];
            }
        }
    }
}
