using System;
using System.IO;
using System.Linq;
using System.Threading;
using DarkLauncher;
using DesignerLibrary;

/// <summary>
/// The patcher libraries' start: adds each version folder given to a store with Project.AddVersion,
/// and after each one brings a local copy up to date from the store's URL with DarkLauncher.Run.
/// Usage: PatcherExample.exe PROJECT_FOLDER LOCAL_FOLDER STORE_URL VERSION_FOLDER...
/// (a version is named after its folder).
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.WriteLine("Usage: PatcherExample.exe PROJECT_FOLDER LOCAL_FOLDER STORE_URL VERSION_FOLDER...");
            return 2;
        }

        string projectFolder = Path.GetFullPath(args[0]);
        Project project = Project.LoadProject(Path.Combine(projectFolder, "project.dpdproj")) ?? new Project("example", projectFolder);

        foreach (string versionFolder in args.Skip(3).Select(Path.GetFullPath))
        {
            string name = Path.GetFileName(versionFolder.TrimEnd('/'));
            VersionFile[] files = Directory.GetFiles(versionFolder, "*", SearchOption.AllDirectories)
                .Select(f => new VersionFile { Directory = versionFolder, Name = f.Substring(versionFolder.Length + 1) })
                .ToArray();

            bool added = project.AddVersion(name, files, true, p => Console.WriteLine("AddVersion " + name + " : " + p.ToString("0.00")));
            Console.WriteLine(added ? "Store " + project.StorePath + " has version " + name : "Version " + name + " refused : " + project.IsAllowedVersionName(name));
            Project.SaveProject(project);

            DarkLauncher.DarkLauncher launcher = new DarkLauncher.DarkLauncher(args[2], Path.GetFullPath(args[1]));
            launcher.Run();
            string last = null;
            while (launcher.CurrentState == State.None || launcher.CurrentState == State.Running)
            {
                string line = launcher.CurrentState + " : " + launcher.Status + " (" + launcher.Progress.ToString("0.00") + ")";
                if (line != last)
                {
                    Console.WriteLine(line);
                    last = line;
                }
                Thread.Sleep(20);
            }
            Console.WriteLine(launcher.CurrentState + " : " + launcher.Status + " (" + launcher.Progress.ToString("0.00") + "), global version : " + launcher.GetGlobalVersion());
        }

        return 0;
    }
}
