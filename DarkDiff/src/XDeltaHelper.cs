/*
 * Finds the bundled xdelta3 executable for the platform and process width and runs it as a hidden
 * child process to encode or decode patches. RunCreator and RunPatch normalise their paths, quote
 * them into a command line and pass it to RunXDelta. RunXDelta waits for the process to exit and
 * turns a failed start or a non-zero exit code into an exception. Each layer logs the exception
 * and replaces it with its own message.
 */
using DarkPath;
using System;
using System.Diagnostics;
using System.IO;

namespace DarkDiff
{
    public class XDeltaHelper
    {
        static string ExecutableFile
        {
            get
            {
                string name = "xdelta3";
                // A 64-bit process adds a prefix, so 64-bit Windows gives 64_xdelta3_win.exe and
                // 32-bit Linux gives xdelta3_linux.
                if (IntPtr.Size == 8) name = "64_" + name;

                switch (DarkNet20.System.OS.Platform)
                {
                    case DarkNet20.System.PlatformID.Windows:
                        name += "_win.exe";
                        break;
                    case DarkNet20.System.PlatformID.Linux:
                        name += "_linux";
                        break;
                    case DarkNet20.System.PlatformID.MacOSX:
                        // The macOS name is fixed and ignores the width prefix.
                        name = "64_xdelta3_mac";
                        break;
                    default:
                        throw new Exception("Unrecognized operation system : " + Environment.OSVersion.Platform);
                }


                // The binary is expected in an xdelta folder next to this assembly, and the path
                // is rebuilt on each access.
                return DarkPath.DarkPath.CombinePath(DarkPath.DarkPath.CombinePath(DarkNet20.System.IO.AssemblyDirectory.Get(typeof(XDeltaHelper).Assembly), "xdelta"), name);
            }
        }


        public static void RunPatch(string currentFile, string patchFile, string outputFile)
        {
            currentFile = currentFile.ToPath();
            patchFile = patchFile.ToPath();
            outputFile = outputFile.ToPath();

            try
            {
                // Decode mode: -s gives the source file, followed by the patch and the output; -f
                // lets an existing output be overwritten.
                RunXDelta("-d -f -s " + Quote(currentFile) + " " + Quote(patchFile) + " " + Quote(outputFile));
            }
            catch (Exception ex)
            {
                DarkLogger.DebugLogger.Warning(ex.ToString());
                throw new Exception("Failed XDeltaHelper.RunPatch to patch " + currentFile + " to " + outputFile + " by using patch file " + patchFile);
            }
        }

        public static void RunCreator(string previousFile, string currentFile, string outputFile)
        {
            previousFile = previousFile.ToPath();
            currentFile = currentFile.ToPath();
            outputFile = outputFile.ToPath();

            try
            {
                // Encode mode: the previous file is the source, the current file is the target,
                // and -f overwrites an existing patch.
                RunXDelta("-e -f -s " + Quote(previousFile) + " " + Quote(currentFile) + " " + Quote(outputFile));
            }
            catch (Exception ex)
            {
                DarkLogger.DebugLogger.Exception(ex);
                throw new Exception("Failed XDeltaHelper.RunCreator to create patch from " + previousFile + " to " + currentFile + " to output file " + outputFile);
            }
        }

        static string Quote(string value)
        {
            // Wraps the value in double quotes and backslash-escapes inner quotes, so a"b becomes
            // "a\"b", while null becomes an empty quoted string.
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }


        static void RunXDelta(string arguments)
        {
            // Permissions are set on the binary before every launch.
            DarkNet20.System.IO.File.SetAllPermissions(ExecutableFile);

            DarkLogger.DebugLogger.Log("Running xdelta at " + ExecutableFile + " with args : " + arguments);
            ProcessStartInfo Info = new ProcessStartInfo();
            Info.CreateNoWindow = true;
            // No shell is used, so the file is started directly with the given argument string.
            Info.UseShellExecute = false;
            Info.FileName = ExecutableFile;
            Info.WindowStyle = ProcessWindowStyle.Hidden;
            Info.Arguments = arguments;

            try
            {
                using (Process Exe = Process.Start(Info))
                {
                    // Waits with no timeout; a failure to start or a non-zero exit code raises an
                    // exception.
                    Exe.WaitForExit();

                    if (Exe.ExitCode != 0)
                        throw new Exception("xdelta exited with code " + Exe.ExitCode);
                }
            }
            catch (Exception ex)
            {
                DarkLogger.DebugLogger.Exception(ex);
                throw new Exception("Failed to perform xdelta operation located in " + ExecutableFile + " and runned with arguments " + arguments);
            }



        }



    }
}
