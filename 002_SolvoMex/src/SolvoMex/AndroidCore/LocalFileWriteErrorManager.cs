namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// Remembers that a background download could not write its file, so the page can say the
    /// storage is full or not writable.
    /// </summary>
    internal static class LocalFileWriteErrorManager
    {
        public static bool BackgroundResourceDownloaderWriteLocalFileError = false;
    }
}
