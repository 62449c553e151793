namespace talnenia.Resources
{
    public static class ResourceUtil
    {
        /// <summary>
        /// Unit texts in the order of Utils' ByteSizes: PB, TB, GB, MB, KB, bytes, byte.
        /// </summary>
        public static string[] ByteStringFormats = new string[]
        {
            "PB", "TB", "GB", "MB", "KB", "bytes", "byte"
        };
    }
}
