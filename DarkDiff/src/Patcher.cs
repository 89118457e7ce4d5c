using DarkLogger;
using DarkPath;
using System;

namespace DarkDiff
{
    /// <summary>
    /// Represent a difference patcher
    /// </summary>
    public abstract class Patcher
    {
        /// <summary>
        /// Proggress of the current difference procedure by a value between 0 to 1 (1 = 100%)
        /// </summary>
        public virtual float Progress
        {
            get
            {
                // Derived patchers must override this; the base getter always throws.
                throw new Exception("Using DarkDiff.Patcher.Progress from base class for DarkDiff.Patcher");
            }
        }

        /// <summary>
        /// Starts a difference (Patch) procedure
        /// </summary>
        /// <param name="currentFile">Current file where the patch should be applied at</param>
        /// <param name="patchFile">Patch file</param>
        /// <param name="outputFile">Output file where the patch should be saved at</param>
        public bool Patch(string currentFile, string patchFile, string outputFile)
        {
            try
            {
                // Paths are normalised here, so _Patch overrides receive converted paths.
                return _Patch(currentFile.ToPath(), patchFile.ToPath(), outputFile.ToPath());
            }
            catch (Exception ex)
            {
                // Any exception from _Patch is logged and reported as false, so DiffPatcher can go
                // on to the next type.
                DebugLogger.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Starts a difference (Patch) procedure
        /// </summary>
        /// <param name="currentFile">Current file where the patch should be applied at</param>
        /// <param name="patchFile">Patch file</param>
        /// <param name="outputFile">Output file where the patch should be saved at</param>
        protected virtual bool _Patch(string currentFile, string patchFile, string outputFile)
        {
            // Derived patchers must override this; the base version always throws, which Patch
            // turns into false.
            throw new Exception("Using DarkDiff.Patcher._Patch from base class for DarkDiff.Patcher");
        }

    }
}
