using System.IO;
using System.Linq;
using DesignerLibrary;

/// <summary>
/// A version store made with Project.AddVersion from file texts, as the designer makes one.
/// </summary>
public class Store
{
    public readonly string ProjectFolder = Temp.Folder();
    public readonly Project Project;

    public Store()
    {
        Project = new Project("test", ProjectFolder);
    }

    public string Root { get { return Project.StorePath; } }

    /// <summary>
    /// Adds a version whose files are given as name, text, name, text...
    /// </summary>
    public bool Add(string version, params string[] namesAndTexts)
    {
        string folder = Temp.Folder();
        VersionFile[] files = new VersionFile[namesAndTexts.Length / 2];
        for (int i = 0; i < files.Length; i++)
        {
            Temp.Write(folder, namesAndTexts[i * 2], namesAndTexts[i * 2 + 1]);
            files[i] = new VersionFile { Directory = folder, Name = namesAndTexts[i * 2] };
        }
        return Project.AddVersion(version, files);
    }
}
