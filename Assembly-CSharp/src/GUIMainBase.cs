using UnityEngine;

public class GUIMainBase : SingletonBase<GUIMainBase>
{
    public enum LogType
    {
        Notice,
        Error
    }

    /// <summary>
    /// Set when the program closes itself on purpose, to start the updater or the updated program.
    /// </summary>
    public static bool allowQuitting;

    public UIConfirmWindow confirmWindow;
    public UIConfirmWindow messageWindow;

    protected override void OnAwake()
    {
        base.OnAwake();
        // Scenes are not written: the windows' views are made here.
        confirmWindow = MakeWindow("ConfirmWindow");
        messageWindow = MakeWindow("MessageWindow");
    }

    private static UIConfirmWindow MakeWindow(string name)
    {
        GameObject view = new GameObject(name);
        UIConfirmWindow window = view.AddComponent<UIConfirmWindow>();
        window.textViewer = view.AddComponent<UITextViewer>();
        view.SetActive(false);
        return window;
    }

    public static void Log(LogType type, string message)
    {
        if (type == LogType.Error)
        {
            Debug.LogError(message);
        }
        else
        {
            Debug.Log(message);
        }
    }
}
