using System.Runtime.InteropServices;

public static class Win32
{
    /// <summary>
    /// The drive's type: 5 is a CD drive.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern int GetDriveType(string rootPathName);
}
