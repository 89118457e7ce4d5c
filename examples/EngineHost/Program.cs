using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

/// <summary>
/// The engine's part for the editor's scripts: puts components in the scene, runs frames, and does
/// what the missing screens' buttons and keys would, one command a line, from a file or standard input.
/// Usage: EngineHost.exe DATA_PATH [SCRIPT]   (DATA_PATH becomes Application.dataPath)
///   add TYPE [OBJECT [PARENT]]    add a component to the object (made when missing)
///   frames N | wait SECONDS       run frames
///   until PATH VALUE [SECONDS]    run frames until PATH prints as VALUE (30 s at most)
///   call PATH [ARG...]            call a method; an IEnumerator result runs as a coroutine to its end
///   set PATH VALUE | print PATH   write or print a field or property
///   key KEYCODE | quit            press a key for one frame | Application.Quit
/// PATH starts with a type: the scene's component of that type, else its static members. An ARG
/// "@PATH" is that member's value; "\n" in an ARG is a new line; "1,2,3" fills an array or makes a
/// vector; a number makes a result holder of that size; a MemoryStream is read from the file named
/// and a Mesh from the .obj file named; an Action<string> prints what it gets after the ARG's text.
/// At quit or the end of input every object is destroyed and the process ends, as the player does.
/// </summary>
public static class Program
{
    private class Runner : MonoBehaviour
    {
    }

    public static void Main(string[] args)
    {
        // The scripts are found by name, as the engine finds them in its script assembly.
        Assembly.Load("Assembly-CSharp");
        Application.dataPath = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        Application.persistentDataPath = Application.dataPath;
        TextReader input = args.Length > 1 ? new StreamReader(args[1]) : Console.In;
        string line;
        while (!Engine.QuitRequested && (line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            try
            {
                Run(Split(line));
            }
            catch (Exception e)
            {
                Console.WriteLine("! " + (e is TargetInvocationException ? e.InnerException : e).Message);
            }
        }
        Engine.DestroyAll();
        Environment.Exit(0);
    }

    private static void Run(string[] words)
    {
        switch (words[0])
        {
            case "add":
                GameObject owner = Find(words.Length > 2 ? words[2] : words[1]);
                if (words.Length > 3) owner.transform.parent = Find(words[3]).transform;
                owner.AddComponent(TypeOf(words[1]));
                break;
            case "frames":
                for (int i = int.Parse(words[1]); i > 0 && !Engine.QuitRequested; i--) Frame();
                break;
            case "wait":
                FramesUntil(() => false, float.Parse(words[1]));
                break;
            case "until":
                bool met = FramesUntil(() => Show(Get(words[1])) == words[2], words.Length > 3 ? float.Parse(words[3]) : 30f);
                Console.WriteLine(met ? words[1] + " = " + words[2] : "timed out: " + words[1] + " = " + Show(Get(words[1])));
                break;
            case "call":
                Call(words[1], words.Skip(2).ToArray());
                break;
            case "set":
                Set(words[1], words[2]);
                break;
            case "print":
                Console.WriteLine(words[1] + " = " + Show(Get(words[1])));
                break;
            case "key":
                Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), words[1]));
                Frame();
                break;
            case "quit":
                Application.Quit();
                break;
            default:
                throw new ArgumentException("unknown command " + words[0]);
        }
    }

    private static void Frame()
    {
        Engine.Frame();
        Thread.Sleep(10);
    }

    private static bool FramesUntil(Func<bool> condition, float seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now >= end || Engine.QuitRequested) return false;
            Frame();
        }
        return true;
    }

    private static string[] Split(string line)
    {
        List<string> words = new List<string>();
        string[] quoted = line.Split('"');
        for (int i = 0; i < quoted.Length; i++)
        {
            if (i % 2 == 1) words.Add(quoted[i]);
            else words.AddRange(quoted[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }
        return words.ToArray();
    }

    private static GameObject Find(string name)
    {
        GameObject found = Engine.Components().Select(c => c.gameObject).FirstOrDefault(o => o.name == name);
        return found ?? new GameObject(name);
    }

    private static Type FindType(string name)
    {
        return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name) ?? a.GetType("UnityEngine." + name)).FirstOrDefault(t => t != null);
    }

    private static Type TypeOf(string name)
    {
        Type type = FindType(name);
        if (type == null) throw new ArgumentException("no type " + name);
        return type;
    }

    private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

    /// <summary>
    /// What a path without its last member names: a type (full name, or UnityEngine's without its
    /// namespace) is the scene's component of that type, or null with the type for its statics.
    /// </summary>
    private static object Owner(string path, out Type type)
    {
        type = FindType(path);
        if (type != null)
        {
            return typeof(Component).IsAssignableFrom(type) ? UnityEngine.Object.FindObjectOfType(type) : null;
        }
        object owner = Get(path);
        type = owner.GetType();
        return owner;
    }

    private static object Owner(string path, out Type type, out string member)
    {
        int dot = path.LastIndexOf('.');
        member = path.Substring(dot + 1);
        return Owner(path.Substring(0, dot), out type);
    }

    private static object Get(string path)
    {
        if (FindType(path) != null) return Owner(path, out Type _);
        object owner = Owner(path, out Type type, out string name);
        FieldInfo field = type.GetField(name, Members);
        return field != null ? field.GetValue(owner) : type.GetProperty(name, Members).GetValue(owner, null);
    }

    private static void Set(string path, string text)
    {
        object owner = Owner(path, out Type type, out string name);
        FieldInfo field = type.GetField(name, Members);
        if (field != null) field.SetValue(owner, Convert(text, field.FieldType));
        else type.GetProperty(name, Members).SetValue(owner, Convert(text, type.GetProperty(name, Members).PropertyType), null);
    }

    /// <summary>
    /// After the call, each argument that holds a result (a "data" member) is printed.
    /// </summary>
    private static void Call(string path, string[] args)
    {
        object owner = Owner(path, out Type type, out string name);
        MethodInfo method = type.GetMethods(Members).First(m => m.Name == name && m.GetParameters().Length == args.Length);
        ParameterInfo[] parameters = method.GetParameters();
        object[] values = args.Select((a, i) => Convert(a, parameters[i].ParameterType)).ToArray();
        object result = method.Invoke(owner, values);
        IEnumerator routine = result as IEnumerator;
        if (routine != null)
        {
            MonoBehaviour runner = owner as MonoBehaviour ?? Find("EngineHost").GetComponent<Runner>() ?? Find("EngineHost").AddComponent<Runner>();
            Coroutine coroutine = runner.StartCoroutine(routine);
            FramesUntil(() => Engine.Done(coroutine), 600f);
        }
        else if (method.ReturnType != typeof(void))
        {
            Console.WriteLine(path + " = " + Show(result));
        }
        for (int i = 0; i < values.Length; i++)
        {
            FieldInfo data = values[i] == null ? null : values[i].GetType().GetField("data");
            if (data != null) Console.WriteLine(parameters[i].Name + ".data = " + Show(data.GetValue(values[i])));
        }
    }

    private static object Convert(string text, Type type)
    {
        if (text.StartsWith("@")) return Get(text.Substring(1));
        text = text.Replace("\\n", "\n");
        if (type == typeof(string)) return text;
        if (type.IsEnum) return Enum.Parse(type, text);
        if (type == typeof(MemoryStream)) return new MemoryStream(File.ReadAllBytes(text));
        if (type == typeof(Mesh)) return ObjImporter.ImportFile(text);
        if (type == typeof(Action<string>)) return new Action<string>(result => Console.WriteLine(text + " : " + result));
        if (type.IsArray)
        {
            string[] items = text.Length == 0 ? new string[0] : text.Split(',');
            Array array = Array.CreateInstance(type.GetElementType(), items.Length);
            for (int i = 0; i < items.Length; i++) array.SetValue(Convert(items[i], type.GetElementType()), i);
            return array;
        }
        if (type.IsValueType && !type.IsPrimitive)
        {
            // A vector: its numbers, comma separated.
            return Activator.CreateInstance(type, text.Split(',').Select(n => (object)float.Parse(n, System.Globalization.CultureInfo.InvariantCulture)).ToArray());
        }
        if (!type.IsValueType && !type.IsPrimitive && type != typeof(object))
        {
            return Activator.CreateInstance(type, int.Parse(text));
        }
        return System.Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Show(object value)
    {
        if (value == null) return "null";
        IEnumerable items = value as IEnumerable;
        if (items != null && !(value is string)) return string.Join(",", items.Cast<object>().Select(Show).ToArray());
        return value.ToString();
    }
}
