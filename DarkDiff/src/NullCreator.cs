/*
 * Writes an empty patch and names NullPatcher as its patcher, so patching only copies the current
 * file to the output; progress is reported as complete at all times.
 */
using System;
using DarkPath;

namespace DarkDiff
{
    public class NullCreator : Creator
    {
        public override Type PatcherType
        {
            get
            {
                return typeof(NullPatcher);
            }
        }

        public override float Progress
        {
            get
            {
                return 1;
            }
        }

        protected override bool _Create(string previousFile, string currentFile, string outputFile)
        {
            System.IO.File.WriteAllText(outputFile.ToPath(), "");
            return true;
        }
    }
}
