/*
 * Tests here drive game components and static editor helpers. LayoutTests builds objects inside a
 * per-test Scene and changes private settings by reflection through Field. It then advances the
 * engine with Engine.Frame or scene.FramesUntil until a component has reacted, and disposes the
 * scene with using at the end. EditorHelpersTests needs no scene and calls the path, undo, split,
 * sequence and timer helpers directly, reaching one extension class by name through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit runs the tests of one named collection one after another, so these never overlap with the
/// other Engine tests that use the same engine state.
/// </summary>
[Collection("Engine")]
public class LayoutTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own Scene over a fresh
    /// temporary folder.
    /// </summary>
    private readonly Scene scene = new Scene(Temp.Folder());

    /// <summary>
    /// Searches the runtime type first and then each base type for an instance field with exactly
    /// this name, public or not, and sets it on the first match, so fields declared on a base class
    /// are found too. The loop has no end test of its own. The name must exist somewhere in the
    /// chain, or the search runs past object to a null type and the next GetField call throws.
    /// </summary>
    private static void Field(object target, string name, object value)
    {
        for (Type type = target.GetType(); ; type = type.BaseType)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null)
            {
                field.SetValue(target, value);
                return;
            }
        }
    }

    private static Vector3 Scale(Component component)
    {
        return component.transform.localScale;
    }

    /// <summary>
    /// The clip height is 50, so an x ratio of 1.5 gives a width of 50 × 1.5 = 75. A y ratio of 2
    /// then sets the height from that new width, 75 × 2 = 150. For transforms, x scale becomes y ×
    /// ratio (2 × 3 = 6) and y scale becomes x × ratio (4 × 0.5 = 2).
    /// </summary>
    [Fact]
    public void RatiosFollowRatioAndResolution()
    {
        using (scene)
        {
            GameObject panelObject = new GameObject("Panel");
            UIPanel panel = panelObject.AddComponent<UIPanel>();
            panel.clipRange = new Vector4(1, 2, 100, 50);
            XClipSizeRatio xClip = panelObject.AddComponent<XClipSizeRatio>();
            YClipSizeRatio yClip = panelObject.AddComponent<YClipSizeRatio>();
            Field(xClip, "_ratio", 1.5f);
            scene.FramesUntil(() => panel.clipRange.z == 75f);
            Field(yClip, "_ratio", 2f);
            scene.FramesUntil(() => panel.clipRange.w == 150f);

            XSizeRatio x = scene.Add<XSizeRatio>();
            YSizeRatio y = scene.Add<YSizeRatio>();
            x.transform.localScale = new Vector3(1, 2, 1);
            y.transform.localScale = new Vector3(4, 1, 1);
            Field(x, "_ratio", 3f);
            Field(y, "_ratio", 0.5f);
            scene.FramesUntil(() => Scale(x).x == 6f && Scale(y).y == 2f);

            // A NaN ratio leaves the scale where it was, even after a full frame.
            Field(x, "_ratio", float.NaN);
            Engine.Frame();
            Assert.Equal(6f, Scale(x).x);

            // After the resolution counter moves while the component is disabled, enabling it
            // applies the ratio at once with no frame in between: 5 × 2 = 10.
            Field(x, "_ratio", 2f);
            x.enabled = false;
            RPlus.Const.changingResolutionTime += 1;
            x.transform.localScale = new Vector3(1, 5, 1);
            x.enabled = true;
            Assert.Equal(10f, Scale(x).x);
        }
    }

    /// <summary>
    /// At 1000 by 500, adding RelativeSpriteSize already sets the child sprite to the full screen
    /// before any field changes. Vertical style with relative size (0.5, 0.1) then sets only y, to
    /// 0.1 × 500 = 50, and leaves x at 1000. _updateCollider adds a BoxCollider on the parent,
    /// which is what the wait watches for.
    /// </summary>
    [Fact]
    public void RelativeSizesScaleChildWidgets()
    {
        using (scene)
        {
            Screen.SetResolution(1000, 500, false);
            GameObject parent = new GameObject("Buttons");
            GameObject child = new GameObject("Sprite");
            child.transform.parent = parent.transform;
            UISprite sprite = child.AddComponent<UISprite>();
            UITexture texture = child.AddComponent<UITexture>();
            sprite.transform.localScale = new Vector3(7, 7, 1);
            RelativeSpriteSize sprites = parent.AddComponent<RelativeSpriteSize>();
            Assert.Equal(new Vector3(1000, 500, 1), Scale(sprite));
            Field(sprites, "_style", UIStretch.Style.Vertical);
            Field(sprites, "_relativeSize", new Vector2(0.5f, 0.1f));
            Field(sprites, "_updateCollider", true);
            scene.FramesUntil(() => parent.GetComponent<BoxCollider>() != null);
            Assert.Equal(new Vector3(1000, 50, 1), Scale(sprite));

            // The texture sits on the same object as the sprite, so both share one transform.
            // Horizontal with 0.2 sets x to 0.2 × 1000 = 200, while y keeps the 50 from the
            // vertical sprite sizing.
            RelativeTextureSize textures = parent.AddComponent<RelativeTextureSize>();
            Field(textures, "_style", UIStretch.Style.Horizontal);
            Field(textures, "_relativeSize", new Vector2(0.2f, 0.3f));
            scene.FramesUntil(() => Scale(texture).x == 200f);
            Assert.Equal(50f, Scale(texture).y);
        }
    }

    /// <summary>
    /// Pressing Alpha1 with nothing focused writes no Test.mc file. Once the mesh object is
    /// focused, Alpha1 and then Alpha2, each followed by a frame, yield a new object named 1 with a
    /// MeshRenderer and a mesh matching the one built here.
    /// </summary>
    [Fact]
    public void MeshKeysWriteAndReadFocusedMesh()
    {
        using (scene)
        {
            string file = Path.Combine(Application.dataPath, "Test.mc");
            scene.Add<Test1>();
            scene.Add<Root3D>();
            MeshFilter filter = scene.Add<MeshFilter>();
            // Each attribute holds a value that a lost or reordered array would change: the 1.5
            // height on vertex 2, the winding 0, 2, 1, the uv y of 1 and the +z normal.
            filter.mesh = new Mesh { vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1.5f, 0) }, normals = Enumerable.Repeat(new Vector3(0, 0, 1), 3).ToArray(), uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1) }, triangles = new[] { 0, 2, 1 } };
            Input.Press(KeyCode.Alpha1);
            Engine.Frame();
            Assert.False(File.Exists(file));

            Root3D.Instance.object3DObserver.FocusedObject = filter.gameObject;
            Input.Press(KeyCode.Alpha1);
            Engine.Frame();
            Input.Press(KeyCode.Alpha2);
            Engine.Frame();
            // Single fails unless exactly one MeshFilter named 1 exists after the read.
            MeshFilter read = Engine.Components().OfType<MeshFilter>().Single(f => f.gameObject.name == "1");
            Assert.NotNull(read.GetComponent<MeshRenderer>());
            Assert.Equal(1.5f, read.mesh.vertices[2].y);
            Assert.Equal(new[] { 0, 2, 1 }, read.mesh.triangles);
            Assert.Equal(1f, read.mesh.uv[2].y);
            Assert.Equal(1f, read.mesh.normals[0].z);
        }
    }

    /// <summary>
    /// The parent is inactive, so the child is active itself but not in the hierarchy. The child's
    /// line reads False then True, the parent's False then False. Two frames give two child lines,
    /// one per frame.
    /// </summary>
    [Fact]
    public void EventTestLogsTargetsEveryFrame()
    {
        using (scene)
        {
            GameObject parent = new GameObject("Parent");
            GameObject child = new GameObject("Child");
            child.transform.parent = parent.transform;
            parent.SetActive(false);
            NGUIEventTest events = scene.Add<NGUIEventTest>();
            events.target1 = parent;
            events.target2 = child;
            Engine.Frame();
            Engine.Frame();
            Assert.Equal(2, scene.Log.ToString().Split('\n').Count(l => l == "Log: Child:False : True"));
            Assert.Contains("Log: Parent:False : False", scene.Log.ToString());
        }
    }
}

public class EditorHelpersTests
{
    [Fact]
    public void PathsOnThisDesktop()
    {
        // With dataPath set, the application and storage roots are that folder, project paths go
        // beneath it and local project paths go beneath Assets.
        Application.dataPath = "/data/R+Motion_Data";
        Assert.Equal("/data/R+Motion_Data", RPlusPath.AppRoot);
        Assert.Equal("/data/R+Motion_Data", RPlusPath.StorageRoot);
        Assert.Equal("/data/R+Motion_Data/robot", RPlusPath.GetProjectPath("robot"));
        Assert.Equal("Assets/robot", RPlusPath.GetProjectLocalPath("robot"));
        // ReplaceSlash turns forward slashes into backslashes and ReplaceBackslash does the
        // reverse, leaving slashes already present alone. ReEncode joins each e and its following
        // combining acute accent into one precomposed é, the same result that Unicode
        // normalization to composed form gives.
        Assert.Equal(@"a\b\c", RPlusPath.ReplaceSlash("a/b/c"));
        Assert.Equal("a/b/c", RPlusPath.ReplaceBackslash(@"a\b/c"));
        Assert.Equal("\u00e9t\u00e9", RPlusPath.ReEncode("e\u0301te\u0301"));
        // Both drive listings throw NotSupportedException here.
        Assert.Throws<NotSupportedException>(() => RPlusPath.Drives);
        Assert.Throws<NotSupportedException>(() => RPlusPath.DriveNames);
    }

    [Fact]
    public void UndoRedoAndStacks()
    {
        // Undo steps back from c and returns b, then a, and Redo returns b again. Adding d while c
        // could still be redone drops c, leaving a, b, d: a count of 3 with nothing to redo, so
        // Undo from d returns b.
        UndoRedoBuffer buffer = new UndoRedoBuffer();
        buffer.Add("a");
        buffer.Add("b");
        buffer.Add("c");
        Assert.Equal("b", buffer.Undo());
        Assert.Equal("a", buffer.Undo());
        Assert.False(buffer.CanUndo);
        Assert.Equal("b", buffer.Redo());
        buffer.Add("d");
        Assert.False(buffer.CanRedo);
        Assert.Equal(3, buffer.Count);
        Assert.Equal("b", buffer.Undo());

        // With a single value set, there is nothing to move to in either direction. After two,
        // three and then one again, Next moves to three and Prev moves back to one. Removing the
        // current one leaves two as current.
        DontOverlapStack<string> stack = new DontOverlapStack<string>();
        stack.Current = "one";
        Assert.False(stack.Next());
        Assert.False(stack.Prev());
        stack.Current = "two";
        stack.Current = "three";
        stack.Current = "one";
        Assert.True(stack.Next());
        Assert.Equal("three", stack.Current);
        Assert.True(stack.Prev());
        Assert.Equal("one", stack.Current);
        stack.MoveLast("one");
        Assert.True(stack.RemoveCurrent());
        Assert.Equal("two", stack.Current);
    }

    [Fact]
    public void SplitsAndSequences()
    {
        // Empty pieces are kept: between the two colons, after the closing parenthesis and after
        // the tag's last quote.
        Assert.Equal(new[] { "1", "", "2" }, "1::2".SplitColon());
        Assert.Equal(new[] { "f", "a", "" }, "f(a)".SplitParentheses());
        Assert.Equal(new[] { "<a x", "1", "y", "2", "" }, "<a x=\"1\" y=\"2\">".SplitXml());
        Assert.Equal(new[] { "a", "b" }, @"a\b".SplitSlashes());

        // The extension class is looked up by name in the assembly that holds Tool, and each
        // method is made generic over int before it is invoked.
        Type linq = typeof(Tool).Assembly.GetType("LinqExtensionMethods");
        // For n below 3 the children are n × 10 + 1 and n × 10 + 2, kept only if under 30; for 3
        // and above there are none (null). Flatten(1) gives 1, then 11 and 12, whose null lists
        // end the walk. Flatten(5) gives just 5.
        Func<int, IEnumerable<int>> children = n => n < 3 ? new[] { n * 10 + 1, n * 10 + 2 }.Where(c => c < 30) : null;
        object flat = linq.GetMethod("Flatten").MakeGenericMethod(typeof(int)).Invoke(null, new object[] { 1, children });
        Assert.Equal(new[] { 1, 11, 12 }, (IEnumerable<int>)flat);
        object leaf = linq.GetMethod("Flatten").MakeGenericMethod(typeof(int)).Invoke(null, new object[] { 5, children });
        Assert.Equal(new[] { 5 }, (IEnumerable<int>)leaf);
        object started = linq.GetMethod("StartWith").MakeGenericMethod(typeof(int)).Invoke(null, new object[] { new[] { 2, 3 }, 1 });
        Assert.Equal(new[] { 1, 2, 3 }, (IEnumerable<int>)started);
    }

    [Fact]
    public void TimerMeasuresElapsedTime()
    {
        HiPerfTimer timer = new HiPerfTimer();
        timer.Start();
        Thread.Sleep(100);
        timer.Stop();
        double milliseconds = timer.Duration_ms;
        // The 90 to 1000 range absorbs sleep and scheduling slack around the 100 ms pause;
        // Duration reads 0 while Duration_ms holds the time.
        Assert.InRange(milliseconds, 90, 1000);
        Assert.Equal(0, timer.Duration);
    }
}
