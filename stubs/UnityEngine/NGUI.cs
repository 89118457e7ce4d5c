// Stand-in for NGUI, the engine's UI plug-in (not rebuilt): the widget members the scripts use.
using UnityEngine;

public class UILabel : MonoBehaviour
{
    public string text = "";
}

public class UIWidget : MonoBehaviour
{
}

public class UISprite : UIWidget
{
}

public class UITexture : UIWidget
{
}

public class UIPanel : MonoBehaviour
{
    public Vector4 clipRange;
}

public class UIStretch : MonoBehaviour
{
    public enum Style
    {
        None,
        Horizontal,
        Vertical,
        Both
    }
}

public static class NGUITools
{
    /// <summary>
    /// Gives the object a box collider, so the widgets on it receive clicks.
    /// </summary>
    public static BoxCollider AddWidgetCollider(GameObject gameObject)
    {
        return gameObject.GetComponent<BoxCollider>() ?? gameObject.AddComponent<BoxCollider>();
    }
}
