using System;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// The app's document or cache folder could not be set up at start-up.
    /// </summary>
    internal class PredefineInitException : Exception
    {
    }

    /// <summary>
    /// The server refuses this version of the app; start-up ends and the user must update.
    /// </summary>
    internal class VersionTooOldException : Exception
    {
        public VersionTooOldException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A socket proxy answered the check with an error that the caller must see.
    /// </summary>
    internal class SocketProxyCheckException : Exception
    {
    }
}
