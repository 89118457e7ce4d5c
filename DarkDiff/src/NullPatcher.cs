using DarkNet20.System.IO;
using DarkPath;

namespace DarkDiff
{
    /// <summary>
    /// Applies patches from NullCreator: the output becomes a copy of the current file, and the
    /// patch file is ignored.
    /// </summary>
    public class NullPatcher : Patcher
    {
        public override float Progress
        {
            get
            {
                return 1;
            }
        }

        protected override bool _Patch(string currentFile, string patchFile, string outputFile)
        {
            currentFile = currentFile.ToPath();
            outputFile = outputFile.ToPath();

            // Comparison ignores case except on Linux, whose file names are case-sensitive, so
            // elsewhere "A.dll" and "a.dll" count as the same file and no copy is made.
            if (DarkNet20.System.OS.Platform == DarkNet20.System.PlatformID.Linux ? currentFile != outputFile : currentFile.ToLower() != outputFile.ToLower())
                System.IO.File.Copy(currentFile, outputFile, true);
            return true;
        }
    }
}
