using System.Reflection;

namespace DarkNet20.System.IO
{
    public static class AssemblyDirectory
    {
        /// <summary>
        /// The folder that holds the assembly's file: where it was loaded from, also when the host
        /// runs a shadow copy of it.
        /// </summary>
        public static string Get(Assembly assembly)
        {
            return global::System.IO.Path.GetDirectoryName(new global::System.Uri(assembly.CodeBase).LocalPath);
        }
    }
}
