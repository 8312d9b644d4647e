namespace SolvoMex.AndroidCore.Modules.KanColle
{
    /// <summary>
    /// The standard CRC-32 (IEEE 802.3, reflected, polynomial 0xEDB88320) that the server's
    /// resource list and the relay's POST_HASH carry.
    /// </summary>
    internal class Crc32
    {
        static readonly uint[] Table = new uint[256];
        uint crc = 0xFFFFFFFF;

        static Crc32()
        {
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                Table[i] = c;
            }
        }

        /// <summary>
        /// Adds the bytes to the sum.
        /// </summary>
        public void Crc(byte[] data)
        {
            foreach (var b in data)
            {
                crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
        }

        public uint Value
        {
            get { return crc ^ 0xFFFFFFFF; }
        }

        public void Reset()
        {
            crc = 0xFFFFFFFF;
        }
    }
}
