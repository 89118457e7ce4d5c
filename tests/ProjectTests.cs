/*
 * These tests cover DarkPatcher projects built through the Store helper. They check version-name
 * rules, what AddVersion writes to the store and backup, the progress it reports, and saving and
 * loading the project file. The patch written between two versions is applied back with
 * DiffPatcher to confirm it rebuilds the newer file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DarkDiff;
using DarkPatcher;
using DesignerLibrary;
using Xunit;

public class ProjectTests
{
    /// <summary>
    /// Names are compared without regard to case, so v1 is taken once V1 exists. Null and blank
    /// names share one message, a slash is rejected, and a null result means the name is allowed.
    /// </summary>
    [Fact]
    public void NewProjectIsWrittenAndVersionNamesAreChecked()
    {
        Store store = new Store();
        Assert.True(File.Exists(Path.Combine(store.ProjectFolder, "project.dpdproj")));
        store.Add("V1", "a.txt", "a");
        Assert.Null(store.Project.IsAllowedVersionName("v2"));
        Assert.Equal("Version name cannot be null!", store.Project.IsAllowedVersionName(null));
        Assert.Equal("Version name cannot be null!", store.Project.IsAllowedVersionName("  "));
        Assert.Equal("Version name contains invaild characters '/'", store.Project.IsAllowedVersionName("a/b"));
        Assert.Equal("There's alredy version with that name!", store.Project.IsAllowedVersionName("v1"));
        Assert.False(store.Add("v1", "a.txt", "b"));
    }

    [Fact]
    public void AddVersionWritesStoreAndPatches()
    {
        Store store = new Store();
        string folder = Temp.Folder();
        Temp.Write(folder, "a.txt", "first a");
        Temp.Write(folder, "dir/b.txt", "first b");
        List<float> progress = new List<float>();
        // The first version reports 0, 0.25 and 0.5 for its two files and creates no patches
        // folder, since there is nothing to diff against.
        store.Project.AddVersion("v1", new[] { new VersionFile { Directory = folder, Name = "a.txt" }, new VersionFile { Directory = folder, Name = "dir/b.txt" } }, true, progress.Add);
        Assert.Equal(new[] { 0f, 0.25f, 0.5f }, progress);
        Assert.False(Directory.Exists(Path.Combine(store.Root, "patches")));

        progress.Clear();
        // Adding v2 rewrites current with each file's crc32, byte size ("second a" is 8 bytes) and
        // version, and lists the required files one per line. It writes patches from v1 that name
        // v2 as target and the patcher used. The unchanged b.txt still gets patch info, the new
        // c.txt gets no patch, and the backup holds current as it was before v2.
        Assert.True(store.Add("v2", "a.txt", "second a", "dir/b.txt", "first b", "c.txt", "new c"));
        string current = Path.Combine(store.Root, "current");
        Assert.Equal("a.txt\ndir/b.txt\nc.txt\n", File.ReadAllText(Path.Combine(store.Root, "required_files.txt")));
        Assert.Equal("second a", File.ReadAllText(Path.Combine(current, "a.txt")));
        Assert.Equal(Crc32.Calculate(Path.Combine(current, "a.txt")), File.ReadAllText(Path.Combine(current, "a.txt.crc32")));
        Assert.Equal("8", File.ReadAllText(Path.Combine(current, "a.txt.size")));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(current, "dir/b.txt.version")));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(store.Root, "patches/v1/a.txt.version")));
        Assert.Equal("DarkDiff.XDeltaPatcher", File.ReadAllText(Path.Combine(store.Root, "patches/v1/dir/b.txt.diffinfo")));
        Assert.False(File.Exists(Path.Combine(store.Root, "patches/v1/c.txt")));
        Assert.False(Directory.Exists(Path.Combine(store.Root, "current_old")));
        Assert.Equal("first a", File.ReadAllText(Path.Combine(store.ProjectFolder, "backup/store/current/a.txt")));

        string patched = Path.Combine(Temp.Folder(), "a.txt");
        Assert.True(DiffPatcher.Patch(Path.Combine(store.ProjectFolder, "backup/store/current/a.txt"), Path.Combine(store.Root, "patches/v1/a.txt"), patched));
        Assert.Equal("second a", File.ReadAllText(patched));
    }

    [Fact]
    public void AddVersionProgressRunsFromZeroToOne()
    {
        Store store = new Store();
        store.Add("v1", "a.txt", "a", "b.txt", "b");
        string folder = Temp.Folder();
        Temp.Write(folder, "a.txt", "aa");
        Temp.Write(folder, "b.txt", "bb");
        List<float> progress = new List<float>();
        // With safe set to false and one version already stored, progress runs on through 0.75 to
        // 1.
        store.Project.AddVersion("v2", new[] { new VersionFile { Directory = folder, Name = "a.txt" }, new VersionFile { Directory = folder, Name = "b.txt" } }, false, progress.Add);
        Assert.Equal(new[] { 0f, 0.25f, 0.5f, 0.75f, 1f }, progress);
        // Without safe, the backup stays the one made before v1, of an empty store.
        Assert.False(File.Exists(Path.Combine(store.ProjectFolder, "backup/store/current/a.txt")));
    }

    [Fact]
    public void SavedProjectLoadsWithItsVersions()
    {
        Store store = new Store();
        store.Add("v1", "a.txt", "a");
        store.Add("v2", "a.txt", "b");
        // Saving and reloading keeps the versions in order along with their files and the project
        // folder; a missing file loads as null.
        Project.SaveProject(store.Project);
        Project loaded = Project.LoadProject(Path.Combine(store.ProjectFolder, "project.dpdproj"));
        Assert.Equal(new[] { "v1", "v2" }, loaded.GetVersions().Select(v => v.Name));
        Assert.Equal("a.txt", loaded.GetVersions().Last().Files[0].Name);
        Assert.Equal(store.ProjectFolder, loaded.Path);
        Assert.Null(Project.LoadProject(Path.Combine(store.ProjectFolder, "missing.dpdproj")));
    }
}
