/*
 * Applies an xdelta patch through XDeltaHelper.RunPatch, with progress 0 while running and 1 after
 * success.
 */
using System;

namespace DarkDiff
{
    public class XDeltaPatcher : Patcher
    {
        float progress;

        public override float Progress
        {
            get
            {
                return progress;
            }
        }

        protected override bool _Patch(string currentFile, string patchFile, string outputFile)
        {
            progress = 0;

            try
            {
                XDeltaHelper.RunPatch(currentFile, patchFile, outputFile);
            }
            catch (Exception ex)
            {
                DarkLogger.DebugLogger.Warning(ex.ToString());
                // The failure is logged and rethrown with a short message, and Patcher.Patch
                // catches it, logs it and returns false.
                throw new Exception("XDeltaHelper.RunPatch failed.");
            }

            progress = 1;
            return true;
        }

    }
}
