/*
 * Builds storage paths for each platform from Unity's application folders. AppRoot picks the base
 * folder, and StorageRoot trims it on mobile to a fixed folder name. Drives and DriveNames list
 * the roots that can be offered for browsing, using that storage root on mobile and the logical
 * drives on desktop. The remaining helpers swap path separators, join project names onto a root
 * and normalize Unicode text.
 */
using System.IO;
using System;
using System.Collections.Generic;
public static class RPlusPath
{
    public static string[] DriveNames
    {
        get
        {
            if (PlatformPluginsManager.IsAndroid)
            {
                return new string[] { "Android" };
            }
            else if (PlatformPluginsManager.IsIOS)
            {
                return new string[] { "Documents" };
            }
            else
            {
                string[] drives = Drives;
                for (int i = 0; i < drives.Length; i++)
                {
                    // Turns a drive such as "C:\" into "C:/".
                    drives[i] = ReplaceBackslash(drives[i]);
                }

                return drives;
            }
        }
    }
    public static string[] Drives
    {
        get
        {
            if (PlatformPluginsManager.IsAndroid)
            {
                return new string[] { StorageRoot };
            }
            else if (PlatformPluginsManager.IsIOS)
            {
                return new string[] { StorageRoot };
            }
            else
            if (PlatformPluginsManager.IsWindows)
            {
                // let remove drive on cd.
                List<string> drives = new List<string>(Directory.GetLogicalDrives());
                // Iterates backwards so that removing an entry does not shift the ones not yet
                // checked.
                for (int i = drives.Count - 1; i >= 0; i--)
                {
                    if (Win32.GetDriveType(drives[i]) == 5)
                    {
                        drives.Remove(drives[i]);
                    }
                }
                return drives.ToArray();
            }
            else
            if (PlatformPluginsManager.IsOSX)
            {
                return Directory.GetLogicalDrives();
            }
            else
            {
                // Platforms other than Android, iOS, Windows and OSX are unsupported, and
                // DriveNames throws on them too.
                throw new NotSupportedException();
            }
        }
    }

    public static string StorageRoot
    {
        get
        {
            var path = AppRoot;

            if (PlatformPluginsManager.IsAndroid)
            {
                var divider = "Android";
                var index = path.LastIndexOf(divider);
                if (index > -1)
                {
                    // Keeps the path up to and including the last "Android", e.g.
                    // "/x/Android/data/app/files" becomes "/x/Android"; without a match the whole
                    // path is returned.
                    return path.Substring(0, index + divider.Length);
                }

                return path;
            }
            else
            if (PlatformPluginsManager.IsIOS)
            {
                var divider = "Documents";
                var index = path.LastIndexOf(divider);
                if (index > -1)
                {
                    return path.Substring(0, index + divider.Length);
                }

                return path;
            }
            else
            {
                return path;
            }
        }
    }

    public static string ReplaceSlash(string path)
    {
        return path.Replace('/', '\\');
    }

    public static string ReplaceBackslash(string path)
    {
        return path.Replace('\\', '/');
    }

    public static string AppRoot
    {
        get
        {
            if (PlatformPluginsManager.IsMobile)
            {
                if (UnityEngine.Application.isEditor)
                {
                    // In the editor, a mobile build uses the project data folder with backslashes
                    // instead of the persistent folder.
                    return ReplaceSlash(UnityEngine.Application.dataPath);
                }
                else
                {
                    return UnityEngine.Application.persistentDataPath;
                }
            }
            else
            {
                return UnityEngine.Application.dataPath;
            }
        }
    }

    public static string LocalRoot
    {
        get
        {
            // A relative root, so GetProjectLocalPath gives e.g. "Assets/Demo".
            return "Assets";
        }
    }

    public static string GetProjectPath(string projectName)
    {
        return AppRoot + "/" + projectName;
    }

    public static string GetProjectLocalPath(string projectName)
    {
        return LocalRoot + "/" + projectName;
    }

    public static string ReEncode(string text)
    {
        // Converts decomposed Unicode (NFD) to composed form (NFC), so a letter followed by a
        // separate accent mark becomes one character.
        string encodedString = PlatformPluginsManager.ConvertNfdToNfc(text);
        return encodedString;
    }
}
