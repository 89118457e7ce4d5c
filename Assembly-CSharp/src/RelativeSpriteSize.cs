/*
 * Scales every UISprite under this object, its own included, to the size computed by the base
 * class along the chosen stretch axes. It can optionally rebuild the widget collider afterwards.
 */
using UnityEngine;

[ExecuteInEditMode]
public class RelativeSpriteSize : RelativeBase
{
    [SerializeField]
    protected bool _updateCollider;
    protected bool _prevUpdateCollider;

    protected UISprite[] _sprites;

    protected override void Awake()
    {
        base.Awake();
        _sprites = GetComponentsInChildren<UISprite>();
    }

    protected override void Update()
    {
        base.Update();
        // Toggling the collider option in either direction requests a reapply through the
        // inherited _doUpdate flag.
        if (_updateCollider != _prevUpdateCollider)
        {
            _prevUpdateCollider = _updateCollider;
            _doUpdate = true;
        }
    }

    public override void OnChangeResolution()
    {
        base.OnChangeResolution();
        if (!enabled)
            return;

        foreach (UISprite sprite in _sprites)
        {
            _ForeachSprite(sprite);
        }

        if (_updateCollider)
            NGUITools.AddWidgetCollider(gameObject);
    }

    private void _ForeachSprite(UISprite sprite)
    {
        Vector3 size = _CalculatedSize;

        // Only the stretched axis takes the computed size; the other axis keeps its scale, z is
        // set to 1, and any other style leaves the sprite untouched.
        if (_style == UIStretch.Style.Horizontal)
        {
            sprite.transform.localScale = new Vector3(size.x, sprite.transform.localScale.y, 1f);
        }
        else if (_style == UIStretch.Style.Vertical)
        {
            sprite.transform.localScale = new Vector3(sprite.transform.localScale.x, size.y, 1f);
        }
        else if (_style == UIStretch.Style.Both)
        {
            sprite.transform.localScale = new Vector3(size.x, size.y, 1f);
        }
    }
}
