namespace OpenSSL.SSL
{
    enum HandshakeState {
        /// <summary>
        /// Nothing in progress
        /// </summary>
        None = 0,
        /// <summary>
        /// Renegotiation requested
        /// </summary>
        Renegotiate = 1,
        /// <summary>
        /// Hello message sent/received
        /// </summary>
        InProcess = 2,
        /// <summary>
        /// Values rise as the handshake progresses, from None at 0 to Complete at 4.
        /// </summary>
        RenegotiateInProcess = 3,
        Complete = 4
    };
}
