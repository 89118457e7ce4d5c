namespace DarkPath
{
    /// <summary>
    /// Layout of a version store. Project.AddVersion writes it on disk and DarkLauncher reads the
    /// same layout over a URL, so a store folder served as it is by a web server is a launcher's
    /// source. required_files.txt lists the files; current/ holds each file of the newest version
    /// with its .crc32, .size and .version marks beside it; patches/VERSION/ holds, per file, the
    /// patch from VERSION to the next version, its .diffinfo and a .version mark naming the version
    /// it leads to.
    /// </summary>
    public class SourcePath
    {
        public string Source { get; private set; }

        public SourcePath(string source)
        {
            Source = source;
        }

        public string RequiredFiles()
        {
            return DarkPath.CombinePath(Source, "required_files.txt");
        }

        public string CurrentFolder()
        {
            return DarkPath.CombinePath(Source, "current");
        }

        public string CurrentFile(string file)
        {
            return DarkPath.CombinePath(CurrentFolder(), file);
        }

        public string CurrentFileCrc32(string file)
        {
            return CurrentFile(file) + ".crc32";
        }

        public string CurrentFileSize(string file)
        {
            return CurrentFile(file) + ".size";
        }

        public string CurrentFileVersion(string file)
        {
            return CurrentFile(file) + ".version";
        }

        public string PatchFolder(string version)
        {
            return DarkPath.CombinePath(DarkPath.CombinePath(Source, "patches"), version);
        }

        public string PatchFile(string version, string file)
        {
            return DarkPath.CombinePath(PatchFolder(version), file);
        }

        public string PatchFileVersion(string version, string file)
        {
            return PatchFile(version, file) + ".version";
        }
    }
}
