namespace ISOCraft.Utils
{
    /// <summary>
    /// Splits file names around their last '.'.
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// The text after the last '.', or "" when there is none: "a.tar.gz" gives "gz".
        /// </summary>
        public static string GetExtensionFromFileName(string filename)
        {
            int index = filename.LastIndexOf('.');
            return index < 0 ? "" : filename.Substring(index + 1);
        }

        /// <summary>
        /// The name without its last extension: "disk.iso" gives "disk".
        /// </summary>
        public static string GetBasenameWithoutExtension(string filename)
        {
            int index = filename.LastIndexOf('.');
            return index < 0 ? filename : filename.Substring(0, index);
        }
    }
}
