using DarkLogger;
using DarkPath;
using System;

namespace DarkDiff
{
    /// <summary>
    /// Represent a difference creator
    /// </summary>
    public abstract class Creator
    {
        /// <summary>
        /// Proggress of the current difference procedure by a value between 0 to 1 (1 = 100%)
        /// </summary>
        public virtual float Progress
        {
            get
            {
                // Derived creators must override this; reading it from the base class throws
                // rather than reporting a progress value.
                throw new Exception("Using DarkDiff.Creator.Progress from base class for DarkDiff.Creator");
            }
        }

        /// <summary>
        /// Patcher to be inherrited by the current patch
        /// </summary>
        public virtual Type PatcherType
        {
            get
            {
                // Derived creators must override this; the type name it returns is written to the
                // side file and later matched by DiffPatcher.
                throw new Exception("Using DarkDiff.Creator.Progress from base class for DarkDiff.Creator");
            }
        }

        /// <summary>
        /// Create a patch file
        /// </summary>
        /// <param name="previousFile">Original file to patch</param>
        /// <param name="currentFile">Current file</param>
        /// <param name="outputFile">Output (Patch) file</param>
        /// <returns></returns>
        public bool Create(string previousFile, string currentFile, string outputFile)
        {
            // Paths are normalised with ToPath before reaching _Create, so overrides receive
            // converted paths.
            try
            {
                return _Create(DarkPath.DarkPath.ToPath(previousFile), DarkPath.DarkPath.ToPath(currentFile), DarkPath.DarkPath.ToPath(outputFile));
            }
            catch (Exception ex)
            {
                // Any exception from _Create is logged and reported as false, so callers of Create
                // never see it thrown.
                DebugLogger.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Create a difference (Patch) database at the give path
        /// <para>The function must aquire the file for write and close it by return</para>
        /// </summary>
        /// <param name="previousFile">Original file to patch</param>
        /// <param name="currentFile">Current file</param>
        /// <param name="outputFile">Output (Patch) file</param>
        protected virtual bool _Create(string previousFile, string currentFile, string outputFile)
        {
            // Derived creators must override this; the base version always throws, which Create
            // turns into false.
            throw new Exception("Using DarkDiff.Creator._Create from base class for DarkDiff.Creator");
        }
    }

    /// <summary>
    /// Writes a patch together with its ".diffinfo" side file naming the patcher type that must
    /// apply it.
    /// </summary>
    public static class DiffCreator
    {
        /// <summary>
        /// Create a patch file
        /// </summary>
        /// <param name="creator">creator difference</param>
        /// <param name="previousFile">Original file to patch</param>
        /// <param name="currentFile">Current file</param>
        /// <param name="outputFile">Output (Patch) file</param>
        public static bool Create(Creator creator, string previousFile, string currentFile, string outputFile)
        {
            // The output folder is created first, so the creator can open the output file in a
            // folder that may not exist yet.
            DarkNet20.System.IO.Directory.Create(System.IO.Path.GetDirectoryName(outputFile));

            if (creator.Create(previousFile, currentFile, outputFile))
            {
                // Written only after a successful create; the side file holds the full type name,
                // e.g. "DarkDiff.XDeltaPatcher", next to the patch.
                System.IO.File.WriteAllText(outputFile.ToPath() + ".diffinfo", creator.PatcherType.ToString());
                return true;
            }
            else
            {
                return false;
            }

        }
    }
}
