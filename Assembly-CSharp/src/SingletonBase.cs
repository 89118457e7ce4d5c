using UnityEngine;

/// <summary>
/// One component of a kind in the scene. Instance finds it, or makes it on a new object when the
/// scene has none; the engine's Awake and Update reach subclasses as OnAwake and OnUpdate.
/// </summary>
public class SingletonBase<T> : MonoBehaviour where T : SingletonBase<T>
{
    private static T instance;

    public static T Instance
    {
        get
        {
            if (instance == null)
            {
                instance = FindObjectOfType(typeof(T)) as T;
            }
            if (instance == null)
            {
                instance = new GameObject(typeof(T).Name).AddComponent<T>();
            }
            return instance;
        }
    }

    protected void Awake()
    {
        if (instance == null)
        {
            instance = (T)this;
        }
        OnAwake();
    }

    protected void Update()
    {
        OnUpdate();
    }

    protected virtual void OnAwake()
    {
    }

    protected virtual void OnUpdate()
    {
    }

    protected virtual void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}
