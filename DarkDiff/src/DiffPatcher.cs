using DarkPath;
using System;
using System.Reflection;

namespace DarkDiff
{
    /// <summary>
    /// Applies a patch by choosing the patcher named in the patch's ".diffinfo" side file.
    /// </summary>
    public static class DiffPatcher
    {
        /// <summary>
        /// Applying difference to the current file
        /// </summary>
        /// <param name="currentFile">Current file</param>
        /// <param name="patchFile">Patch file</param>
        /// <param name="outputFile">Output file where the patch should be saved at</param>
        /// <returns></returns>
        public static bool Patch(string currentFile, string patchFile, string outputFile)
        {
            // Throws if the side file is absent, so a patch copied without its side file cannot be
            // applied.
            string inheritedPatcherClass = System.IO.File.ReadAllText(patchFile.ToPath() + ".diffinfo");

            // Only types in this assembly are searched, so a patcher declared elsewhere is never
            // matched.
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (type.IsSubclassOf(typeof(Patcher)))
                {
                    // The side file text must equal the type's full name exactly, with no trailing
                    // newline or spaces.
                    if (inheritedPatcherClass == type.ToString())
                    {
                        // Needs a public parameterless constructor on the patcher type.
                        Patcher patcher = Activator.CreateInstance(type) as Patcher;

                        if (patcher.Patch(currentFile, patchFile, outputFile))
                            return true;
                    }
                }
            }

            // Reached when no type matches or the matching patcher fails.
            return false;
        }
    }
}
