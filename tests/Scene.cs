using System;
using UnityEngine;
using Xunit;

/// <summary>
/// The engine stand-in's scene for one test: emptied before and after, with frames run until a
/// condition holds. Tests that use it share the "Engine" collection, so they never run together.
/// </summary>
public class Scene : IDisposable
{
    public Scene(string dataPath)
    {
        Engine.DestroyAll();
        Engine.QuitRequested = false;
        Application.dataPath = dataPath;
    }

    public T Add<T>() where T : Component
    {
        return new GameObject(typeof(T).Name).AddComponent<T>();
    }

    public void FramesUntil(Func<bool> condition, int milliseconds = 30000)
    {
        Temp.WaitFor(() =>
        {
            Engine.Frame();
            return condition();
        }, milliseconds);
    }

    public void Dispose()
    {
        Engine.DestroyAll();
    }
}

[CollectionDefinition("Engine", DisableParallelization = true)]
public class EngineCollection
{
}
