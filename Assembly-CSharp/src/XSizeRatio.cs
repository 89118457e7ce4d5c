/*
 * Sets the local x scale to _ratio times the y scale, e.g. a ratio of 1.5 and a y of 100 give an x
 * of 150.
 */
using UnityEngine;

[ExecuteInEditMode]
public class XSizeRatio : RatioBase
{
    public override void OnChangeResolution()
    {
        base.OnChangeResolution();
        if (!this.enabled)
            return;
        
        transform.localScale = new Vector3(_ratio * transform.localScale.y, transform.localScale.y, transform.localScale.z);
    }
}
