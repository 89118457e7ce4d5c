/*
 * Keeps a UIPanel's clip height at _ratio times its clip width and leaves the clip position alone,
 * e.g. a ratio of 0.5 and a width of 800 give a height of 400; the panel is fetched on first use.
 */
using UnityEngine;

[ExecuteInEditMode]
public class YClipSizeRatio : RatioBase
{
    private UIPanel _panel;
    protected UIPanel _Panel
    {
        get
        {
            if (_panel == null)
            {
                _panel = GetComponent<UIPanel>();
            }

            return _panel;
        }
    }

    public override void OnChangeResolution()
    {
        base.OnChangeResolution();
        if (!this.enabled)
            return;

        _Panel.clipRange = new Vector4(_Panel.clipRange.x, _Panel.clipRange.y, _Panel.clipRange.z, _ratio * _Panel.clipRange.z);
    }
}
