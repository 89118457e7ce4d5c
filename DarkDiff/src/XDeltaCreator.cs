/*
 * Creates a patch by running the xdelta encoder through XDeltaHelper, with progress 0 during the
 * run and 1 after success; XDeltaPatcher is the patcher type that DiffCreator records beside the
 * patch.
 */
using DarkPath;

namespace DarkDiff
{
    public class XDeltaCreator : Creator
    {
        public override System.Type PatcherType
        {
            get
            {
                return typeof(XDeltaPatcher);
            }
        }


        float progress;

        public override float Progress
        {
            get
            {
                return progress;
            }
        }

        protected override bool _Create(string previousFile, string currentFile, string outputFile)
        {
            progress = 0;

            try
            {
                XDeltaHelper.RunCreator(previousFile, currentFile, outputFile);
            }
            catch (System.Exception ex)
            {
                // A failed run is logged and returned as false rather than thrown, and progress
                // stays at 0.
                DarkLogger.DebugLogger.Exception(ex);
                return false;
            }

            progress = 1;

            return true;

        }
    }
}
