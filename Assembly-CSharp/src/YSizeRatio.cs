/*
 * Sets the local y scale to _ratio times the x scale, e.g. a ratio of 2 and an x of 50 give a y of
 * 100.
 */
using UnityEngine;

[ExecuteInEditMode]
public class YSizeRatio : RatioBase
{
    public override void OnChangeResolution()
    {
        base.OnChangeResolution();
        if (!this.enabled)
            return;

        transform.localScale = new Vector3(transform.localScale.x, _ratio * transform.localScale.x, transform.localScale.z);
    }
}
