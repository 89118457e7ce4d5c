/*
 * Scales every UITexture under this object, its own included, to the base class's computed size
 * along the chosen stretch axes whenever a resolution change is applied.
 */
using UnityEngine;

[ExecuteInEditMode]
public class RelativeTextureSize : RelativeBase
{
    private UITexture[] _uiTextures;

    protected override void Awake()
    {
        base.Awake();
        _uiTextures = GetComponentsInChildren<UITexture>();
    }

    public override void OnChangeResolution()
    {
        base.OnChangeResolution();
        if (!enabled)
            return;

        foreach (UITexture texture in _uiTextures)
        {
            _ForeachTexture(texture);
        }
    }

    protected void _ForeachTexture(UITexture texture)
    {
        Vector3 size = _CalculatedSize;

        // Horizontal sets only x, Vertical only y, and Both sets x and y; z becomes 1, and any
        // other style changes nothing.
        if (_style == UIStretch.Style.Horizontal)
        {
            texture.transform.localScale = new Vector3(size.x, texture.transform.localScale.y, 1f);
        }
        else if (_style == UIStretch.Style.Vertical)
        {
            texture.transform.localScale = new Vector3(texture.transform.localScale.x, size.y, 1f);
        }
        else if (_style == UIStretch.Style.Both)
        {
            texture.transform.localScale = new Vector3(size.x, size.y, 1f);
        }
    }
}
