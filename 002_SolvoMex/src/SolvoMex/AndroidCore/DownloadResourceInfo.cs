namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// One entry of a game's resource list from the server.
    /// </summary>
    internal class DownloadResourceInfo
    {
        public string Path = "";

        /// <summary>
        /// 0 normal, 1 needful, 2 gadget.
        /// </summary>
        public int Type;

        public int FileSize;

        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        public uint LastModified;

        /// <summary>
        /// CRC-32 of the file; 0 when unknown.
        /// </summary>
        public uint Crc32;
    }
}
