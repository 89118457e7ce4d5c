using System.IO;
using System.Linq;
using UnityEngine;

public static class DarkPatcherHelper
{
    /// <summary>
    /// Called before a launcher is made: the player keeps running, and so downloading, while its
    /// window is not focused.
    /// </summary>
    public static void SetupPatcher()
    {
        Application.runInBackground = true;
    }

    /// <summary>
    /// The player's data folder joined with the parts. The patcher app lies in the program's data
    /// folder under "Patcher", so the checker's ".." and the patcher's "../../.." both name the
    /// program's install folder.
    /// </summary>
    public static string ApplicationPath(params string[] parts)
    {
        return Path.GetFullPath(Path.Combine(new[] { Application.dataPath }.Concat(parts).ToArray()));
    }

    public static void CloseLauncher()
    {
        Application.Quit();
    }
}
