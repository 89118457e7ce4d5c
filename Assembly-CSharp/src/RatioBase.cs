/*
 * Base for components that reapply a ratio-driven size. Update polls _ratio and, on a change,
 * calls OnChangeResolution, which subclasses override and chain. That call records the global
 * resolution stamp, so OnEnable reapplies only if the stamp moved while the component was
 * disabled.
 */
using UnityEngine;

public abstract class RatioBase : MonoBehaviour
{
    protected float _prevRatio;

    [SerializeField]
    protected float _ratio = 1f;

    private float _changingResolutionTime = -1f;
    private bool _doUpdate;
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

	protected virtual void Update ()
    {
        if (!this.enabled)
            return;

        _PollRatioValue();

        if (_doUpdate)
        {
            OnChangeResolution();
        }
	}

    private void _PollRatioValue()
    {
        if (float.IsNaN(_ratio))
            return;

        // _prevRatio starts at 0 and _ratio at 1, so the first enabled frame applies once; a NaN
        // ratio is never applied.
        if(_ratio != _prevRatio)
        {
            _prevRatio = _ratio;
            _doUpdate = true;
        }
    }
}
