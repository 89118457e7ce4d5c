/*
 * Logs each target's name, whether it is active in the hierarchy, and its own active flag, every
 * frame.
 */
using UnityEngine;

public class NGUIEventTest : MonoBehaviour
{
    public GameObject target1;
    public GameObject target2;
	
    void Update()
    {
        Debug.Log(target1.name + ":" + target1.activeInHierarchy + " : " + target1.activeSelf);
        Debug.Log(target2.name + ":" + target2.activeInHierarchy + " : " + target2.activeSelf);
	}
}
