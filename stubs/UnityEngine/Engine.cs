// Stand-in for the Unity engine (not rebuilt): its frame loop, coroutines, time, input, log and
// application members, as the editor's scripts call them. A host program (examples/EngineHost) puts
// components in the scene and calls Engine.Frame() as the player would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly HashSet<Component> started = new HashSet<Component>();
        internal static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>
        /// Set by Application.Quit: the host ends the process after the frame, as the player does.
        /// </summary>
        public static bool QuitRequested { get; set; }

        public static IEnumerable<Component> Components()
        {
            return objects.ToList().SelectMany(o => o.components.ToList());
        }

        private static bool Live(Component component)
        {
            Behaviour behaviour = component as Behaviour;
            return component.gameObject.activeInHierarchy && (behaviour == null || behaviour.enabled) && objects.Contains(component.gameObject);
        }

        internal static void Added(Component component)
        {
            // Awake is sent here even when the object or a parent is inactive, unlike Unity, which
            // holds Awake back until the object is first active.
            Send(component, "Awake");
            if (Live(component)) Send(component, "OnEnable");
        }

        /// <summary>
        /// One frame: Start before a component's first Update, Update, then the coroutines.
        /// </summary>
        public static void Frame()
        {
            Time.frameCount++;
            foreach (Component component in Components().Where(c => c is MonoBehaviour && Live(c)))
            {
                if (started.Add(component)) Send(component, "Start");
                Send(component, "Update");
            }
            foreach (Coroutine routine in routines.ToList())
            {
                if (!routine.done && routine.Ready()) Step(routine);
            }
            routines.RemoveAll(r => r.done);
            Input.keysUp.Clear();
        }

        public static bool Done(Coroutine coroutine)
        {
            return coroutine.done;
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = owner, routine = routine };
            routines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine coroutine)
        {
            try
            {
                // Only removal from the scene ends a coroutine here, so a coroutine whose object
                // was deactivated with SetActive(false) keeps running, unlike Unity, which stops
                // it.
                if (!objects.Contains(coroutine.owner.gameObject) || !coroutine.routine.MoveNext())
                {
                    coroutine.done = true;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                coroutine.done = true;
                return;
            }
            object yielded = coroutine.routine.Current;
            if (yielded is IEnumerator) yielded = Start(coroutine.owner, (IEnumerator)yielded);
            coroutine.waitFor = yielded as Coroutine;
            WaitForSeconds wait = yielded as WaitForSeconds;
            coroutine.resumeAt = wait == null ? 0 : Time.time + wait.seconds;
            coroutine.frame = Time.frameCount;
        }

        /// <summary>
        /// Sends a message as the engine does: the named method without parameters, public or not,
        /// of the component's class or its bases. Exceptions are logged, as the engine logs them.
        /// </summary>
        public static bool Send(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(component, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// OnDestroy to each component of the object, then it leaves the scene.
        /// </summary>
        internal static void Destroy(Object target)
        {
            // Destroying a component here removes its whole object from the scene at once, unlike
            // Unity, which removes only that component and does so after the current frame's
            // updates.
            GameObject gameObject = target as GameObject ?? ((Component)target).gameObject;
            foreach (Component component in gameObject.components.ToList()) Send(component, "OnDestroy");
            objects.Remove(gameObject);
        }

        /// <summary>
        /// What the player does at quit: every object is destroyed.
        /// </summary>
        public static void DestroyAll()
        {
            foreach (GameObject gameObject in objects.ToList()) Destroy(gameObject);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal Coroutine waitFor;
        internal float resumeAt;
        internal int frame;

        internal bool Ready()
        {
            return (waitFor == null || waitFor.done) && Time.time >= resumeAt && Time.frameCount > frame;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }

        static Screen()
        {
            // The screen starts at a fixed 1280 by 720 here, unlike Unity, which reports the real
            // window size. SetResolution only stores the numbers and ignores fullscreen.
            SetResolution(1280, 720, false);
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public sealed class Mesh
    {
        public string name = "";
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }

        public static float time
        {
            // This reads a wall clock, so the value changes within one frame, unlike Unity, where
            // Time.time is the frame's start time and stays the same all frame. WaitForSeconds
            // waits are measured against it.
            get { return (float)Engine.clock.Elapsed.TotalSeconds; }
        }
    }

    public enum KeyCode
    {
        Alpha1 = 49,
        Alpha2 = 50
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> keysUp = new HashSet<KeyCode>();

        /// <summary>
        /// The host's key press: the key reads as released during the next frame.
        /// </summary>
        public static void Press(KeyCode key)
        {
            keysUp.Add(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return keysUp.Contains(key);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("Log: " + message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine("Exception: " + exception);
        }
    }

    public static class Application
    {
        /// <summary>
        /// The player's data folder; the host sets it from its arguments.
        /// </summary>
        public static string dataPath = "";
        public static string persistentDataPath = "";
        public static bool isEditor = false;
        public static bool runInBackground;

        public static RuntimePlatform platform
        {
            get
            {
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Win32NT:
                        return RuntimePlatform.WindowsPlayer;
                    case PlatformID.MacOSX:
                        return RuntimePlatform.OSXPlayer;
                    default:
                        return RuntimePlatform.LinuxPlayer;
                }
            }
        }

        public static void Quit()
        {
            Engine.QuitRequested = true;
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        WindowsPlayer,
        WindowsEditor,
        IPhonePlayer,
        Android,
        LinuxPlayer
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute
    {
    }
}
