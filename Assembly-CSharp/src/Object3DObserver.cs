using UnityEngine;

public class Object3DObserver
{
    /// <summary>
    /// The object the user focused in the 3D view, or null.
    /// </summary>
    public GameObject FocusedObject;
}
