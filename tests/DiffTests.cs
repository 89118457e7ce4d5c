/*
 * Checks DarkDiff round trips through the Patch helper. A creator makes a patch between two fixed
 * texts, and DiffPatcher applies it to the earlier text; the result must come back, with a
 * .diffinfo file beside the patch. The folder comes from Temp.Folder() once per test instance, and
 * xUnit builds a new instance for each test. The last test shows the failure cases: a .diffinfo
 * naming a class that does not exist, and an xdelta patch applied to a file it was not made from.
 */
using System.IO;
using DarkDiff;
using Xunit;

public class DiffTests
{
    private readonly string folder = Temp.Folder();

    /// <summary>
    /// Both Create and Patch must report true. The patch name may include a subfolder, as
    /// "patches/p" does, and Create must succeed with it.
    /// </summary>
    private string Patch(Creator creator, string patch)
    {
        string previous = Temp.Write(folder, "previous.txt", "the previous text of the file");
        string current = Temp.Write(folder, "current.txt", "the current text of the file");
        Assert.True(DiffCreator.Create(creator, previous, current, Path.Combine(folder, patch)));
        string output = Path.Combine(folder, "output.txt");
        Assert.True(DiffPatcher.Patch(previous, Path.Combine(folder, patch), output));
        return File.ReadAllText(output);
    }

    [Fact]
    public void XDeltaPatchTurnsPreviousIntoCurrent()
    {
        Assert.Equal("the current text of the file", Patch(new XDeltaCreator(), "patches/p"));
        // The .diffinfo holds the patcher's full type name. The failing test below writes an
        // unknown name there and expects Patch to return false.
        Assert.Equal("DarkDiff.XDeltaPatcher", File.ReadAllText(Path.Combine(folder, "patches/p.diffinfo")));
    }

    [Fact]
    public void NullPatchKeepsCurrentFile()
    {
        // With NullCreator the patch file is empty, and applying it returns the previous text
        // unchanged.
        Assert.Equal("the previous text of the file", Patch(new NullCreator(), "p"));
        Assert.Equal("", File.ReadAllText(Path.Combine(folder, "p")));
    }

    [Fact]
    public void PatchThatCannotBeAppliedFails()
    {
        string current = Temp.Write(folder, "current.txt", "x");
        // An empty patch whose .diffinfo names a class not in DarkDiff: Patch must return false
        // and must leave no output file.
        Temp.Write(folder, "p", "");
        Temp.Write(folder, "p.diffinfo", "DarkDiff.MissingPatcher");
        Assert.False(DiffPatcher.Patch(current, Path.Combine(folder, "p"), Path.Combine(folder, "out.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "out.txt")));

        // An xdelta patch made for another file: xdelta exits with an error.
        Patch(new XDeltaCreator(), "x");
        // Only the false result is checked here. The xdelta patch "x" was made from previous.txt,
        // not from this text.
        string other = Temp.Write(folder, "other.txt", "another file");
        Assert.False(DiffPatcher.Patch(other, Path.Combine(folder, "x"), Path.Combine(folder, "out.txt")));
    }
}
