using System.Reflection;

namespace DarkNet20.System.IO
{
    public static class AssemblyDirectory
    {
        /// <summary>
        /// The folder that holds the assembly's file.
        /// </summary>
        public static string Get(Assembly assembly)
        {
            return global::System.IO.Path.GetDirectoryName(assembly.Location);
        }
    }
}
