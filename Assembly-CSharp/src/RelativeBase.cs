using UnityEngine;

/// <summary>
/// Sizes widgets relative to the screen, as RatioBase scales by a ratio: _CalculatedSize is
/// _relativeSize (a share of the screen's width and height) in pixels, applied along _style. It is
/// laid out on enable after a resolution change, and whenever _relativeSize changes.
/// </summary>
public abstract class RelativeBase : MonoBehaviour
{
    [SerializeField]
    protected UIStretch.Style _style = UIStretch.Style.Both;

    [SerializeField]
    protected Vector2 _relativeSize = new Vector2(1f, 1f);
    private Vector2 _prevRelativeSize;

    private float _changingResolutionTime = -1f;
    protected bool _doUpdate;

    protected Vector3 _CalculatedSize
    {
        get { return new Vector3(_relativeSize.x * Screen.width, _relativeSize.y * Screen.height, 1f); }
    }

    protected virtual void Awake()
    {
        _prevRelativeSize = _relativeSize;
    }

    public virtual void OnChangeResolution()
    {
        _changingResolutionTime = RPlus.Const.changingResolutionTime;
        _doUpdate = false;
    }

    protected void OnEnable()
    {
        if (RPlus.Const.changingResolutionTime != _changingResolutionTime)
        {
            OnChangeResolution();
        }
    }

    protected virtual void Update()
    {
        if (!this.enabled)
            return;

        if (_relativeSize.x != _prevRelativeSize.x || _relativeSize.y != _prevRelativeSize.y)
        {
            _prevRelativeSize = _relativeSize;
            _doUpdate = true;
        }

        if (_doUpdate)
        {
            OnChangeResolution();
        }
    }
}
