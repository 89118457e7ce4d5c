namespace DarkPath
{
    /// <summary>
    /// Layout of an installed copy: its files under Local, and the launcher's own marks under
    /// Local/.patcher: versions/FILE.version per file, "version" for the whole copy, and download/
    /// for transfers in progress.
    /// </summary>
    public class LocalPath
    {
        public string Local { get; private set; }

        public LocalPath(string local)
        {
            Local = local;
        }

        public string File(string file)
        {
            return DarkPath.CombinePath(Local, file);
        }

        public string FileVersion(string file)
        {
            return DarkPath.CombinePath(PatcherFolder("versions"), file) + ".version";
        }

        public string GlobalVersion()
        {
            return PatcherFolder("version");
        }

        public string DownloadFolder()
        {
            return PatcherFolder("download");
        }

        public string DownloadCurrent(string file)
        {
            return DarkPath.CombinePath(DarkPath.CombinePath(DownloadFolder(), "current"), file);
        }

        public string DownloadFilePatch(string version, string file)
        {
            return DarkPath.CombinePath(DarkPath.CombinePath(DarkPath.CombinePath(DownloadFolder(), "patches"), version), file);
        }

        private string PatcherFolder(string name)
        {
            return DarkPath.CombinePath(DarkPath.CombinePath(Local, ".patcher"), name);
        }
    }
}
