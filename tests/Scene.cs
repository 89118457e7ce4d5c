using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>
/// The engine stand-in's scene for one test: emptied before and after, with frames run until a
/// condition holds. Tests that use it share the "Engine" collection, so they never run together.
/// </summary>
public class Scene : IDisposable
{
    private class Runner : MonoBehaviour
    {
    }

    private readonly TextWriter console = Console.Out;

    /// <summary>
    /// What the scripts wrote to the engine's log during the test.
    /// </summary>
    public readonly StringWriter Log = new StringWriter();

    public Scene(string dataPath)
    {
        Engine.DestroyAll();
        Engine.QuitRequested = false;
        Application.dataPath = dataPath;
        Application.persistentDataPath = dataPath;
        Console.SetOut(Log);
    }

    /// <summary>
    /// Runs a coroutine to its end, as the engine runs it.
    /// </summary>
    public void Run(IEnumerator routine)
    {
        Coroutine coroutine = (UnityEngine.Object.FindObjectOfType(typeof(Runner)) as Runner ?? Add<Runner>()).StartCoroutine(routine);
        FramesUntil(() => Engine.Done(coroutine), 60000);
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
        Console.SetOut(console);
    }
}

[CollectionDefinition("Engine", DisableParallelization = true)]
public class EngineCollection
{
}
