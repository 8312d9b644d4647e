/*
 * Base64 encoder and decoder over a replaceable 64-character alphabet. Encoding pads the input
 * with zero bytes to a multiple of 3 and splits each 3-byte group into four 6-bit indices into
 * lookupTable. It then overwrites the characters produced by the padding with '='. Decoding
 * reverses this with a linear table search and drops one output byte per trailing '='.
 */
using System;

namespace SolvoMex.AndroidCore
{
    class LibBase64
    {
        /// <summary>
        /// Standard alphabet by default; the character at index i stands for the 6-bit value i.
        /// </summary>
        private string lookupTable = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

        public LibBase64()
        {

        }
        public LibBase64(string key)
        {
            // Any 64-character string replaces the table; null or any other length throws.
            if (key == null || key.Length != 64)
            {
                throw new Exception("key length error.");
            }
            lookupTable = key;
        }
        public char[] Base64Encode(byte[] input)
        {
            byte[] bin = input;
            int len = input.Length;
            int residue, str_len, buf_len;
            if (len % 3 == 0)
            {
                residue = 0;
                str_len = len / 3;
            }
            else
            {
                // Example: 4 input bytes give residue 2 and str_len 2, so the output has 8
                // characters.
                residue = 3 - len % 3;
                str_len = (len + residue) / 3;
            }
            buf_len = len + residue;
            // Zero padding lets the last group be split like a full one; the switch below then
            // replaces its padding-derived characters with '='.
            byte[] code_buf = new byte[buf_len];
            for (int i = 0; i < buf_len; i++)
            {
                if (i < len)
                {
                    code_buf[i] = bin[i];
                }
                else
                {
                    code_buf[i] = 0;
                }
            }
            byte b6_0, b6_1, b6_2;
            byte _temp;
            byte[] temp = new byte[str_len * 4];
            char[] str = new char[str_len * 4];
            for (int i = 0; i < str_len; i++)
            {
                b6_0 = code_buf[i * 3];
                b6_1 = code_buf[i * 3 + 1];
                b6_2 = code_buf[i * 3 + 2];
                // Worked example: 0x4D,0x61,0x6E split into 19, 22, 5, 46, which with the standard
                // table is "TWFu".
                _temp = (byte)((b6_0 & 0xFC) >> 2);
                temp[i * 4 + 0] = _temp;

                _temp = (byte)((b6_0 & 0x03) << 4);
                _temp += (byte)((b6_1 & 0xF0) >> 4);
                temp[i * 4 + 1] = _temp;

                _temp = (byte)((b6_1 & 0x0F) << 2);
                _temp += (byte)((b6_2 & 0xC0) >> 6);
                temp[i * 4 + 2] = _temp;

                _temp = (byte)(b6_2 & 0x3F);
                temp[i * 4 + 3] = _temp;
            }
            for (int j = 0; j < str_len * 4; j++)
            {
                str[j] = sixbit2char(temp[j]);
            }
            // residue is the number of padding bytes, and each one turns one trailing character
            // into '='.
            switch (residue)
            {
                case 1:
                    str[(str_len) * 4 - 1] = '=';
                    break;
                case 2:
                    str[(str_len) * 4 - 1] = '=';
                    str[(str_len) * 4 - 2] = '=';
                    break;
                case 0:
                    break;
            }
            return str;
        }
        private char sixbit2char(byte b)
        {
            if ((b >= 0) && (b <= 63))
            {
                return lookupTable[b];
            }
            else
            {
                return ' ';
            }
        }
        public byte[] Base64Decode(string input)
        {
            {
                string str = input;
                int len = input.Length;
                int fillcode = 0;
                // Counts '=' among the last two characters. Input shorter than two characters
                // indexes below zero and throws.
                for (int i = 0; i < 2; i++)
                {
                    if (input[len - i - 1] == '=')
                    {
                        fillcode++;
                    }
                }
                int residue = fillcode;
                // A length that is a multiple of 4 is assumed; any characters past the last full
                // group are converted but never used.
                int str_len = len / 4;
                int bin_len = str_len * 3;
                byte[] temp = new byte[len];
                byte[] bin_buf = new byte[bin_len];
                for (int i = 0; i < len; i++)
                {
                    // char2sixbit maps '=' and any character missing from the table to 0.
                    temp[i] = char2sixbit(str[i]);
                }
                byte b6_0, b6_1, b6_2, b6_3;
                byte _temp8;
                for (int i = 0; i < str_len; i++)
                {
                    b6_0 = temp[i * 4 + 0];
                    b6_1 = temp[i * 4 + 1];
                    b6_2 = temp[i * 4 + 2];
                    b6_3 = temp[i * 4 + 3];
                    // Reverses the encode split; for example, 19, 22, 5, 46 rebuild 0x4D, 0x61,
                    // 0x6E.
                    _temp8 = (byte)(b6_0 << 2);
                    _temp8 += (byte)((b6_1 & 0x30) >> 4);
                    bin_buf[i * 3 + 0] = _temp8;

                    _temp8 = (byte)((b6_1 & 0x0F) << 4);
                    _temp8 += (byte)((b6_2 & 0x3C) >> 2);
                    bin_buf[i * 3 + 1] = _temp8;

                    _temp8 = (byte)((b6_2 & 0x03) << 6);
                    _temp8 += b6_3;
                    bin_buf[i * 3 + 2] = _temp8;
                }
                // Example: "TWE=" decodes to 0x4D, 0x61, 0x00, and one '=' keeps only the first
                // two bytes.
                int net_buf_len = bin_len - residue;
                byte[] nbuf = new byte[net_buf_len];
                for (int i = 0; i < net_buf_len; i++)
                {
                    nbuf[i] = bin_buf[i];
                }

                return nbuf;
            }
        }
        private byte char2sixbit(char c)
        {
            if (c == '=')
            {
                return 0x00;
            }
            // Linear search; if the table repeats a character, the first index wins.
            for (int i = 0; i < 64; i++)
            {
                if (lookupTable[i] == c)
                {
                    return (byte)i;
                }
            }
            return 0;
        }
    }
}
