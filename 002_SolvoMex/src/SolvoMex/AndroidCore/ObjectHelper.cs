using System;
using System.IO;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// Helper for Serializing and Deserializing Objects.
    /// </summary>
    public class ObjectHelper
    {
        /// <summary>
        /// Serialize object to a specific file.
        /// </summary>
        /// <param name="Data">Any object that is serializable.</param>
        /// <param name="SavePath"></param>
        public static void SerializeObjectToFile(object Data, string SavePath)
        {

            // GetDirectoryName returns null or empty for a bare file name, and CreateDirectory
            // then throws.
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(SavePath)))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SavePath));
            }

            // FileMode.Create truncates an existing file, so a failure during serialization leaves
            // it partially written.
            using (System.IO.FileStream fr = new System.IO.FileStream(SavePath, System.IO.FileMode.Create))
            {
                // The serializer uses the runtime type, so a derived object writes its own
                // elements.
                System.Xml.Serialization.XmlSerializer m_xml = new System.Xml.Serialization.XmlSerializer(Data.GetType());
                m_xml.Serialize(fr, Data);
                fr.Flush();
                fr.Close();
            }
        }

        /// <summary>
        /// Deserialize an object from a specific file.
        /// </summary>
        /// <typeparam name="T">The object type</typeparam>
        /// <param name="FromPath"></param>
        /// <returns></returns>
        public static T DeserializeObjectFromFile<T>(string FromPath)
        {
            // A null result is cast to T, which throws for value types.
            return (T)DeserializeObjectFromFile(FromPath, typeof(T));
        }


        /// <summary>
        /// Deserialize an object from a specific file.
        /// </summary>
        /// <param name="FromPath"></param>
        /// <param name="type">The object type</param>
        /// <returns></returns>
        public static object? DeserializeObjectFromFile(string FromPath, Type type)
        {
            // This instance is overwritten below; it only makes the call fail early for types
            // without a public parameterless constructor.
            var val = Activator.CreateInstance(type);

            using (var fr = new FileStream(FromPath, FileMode.Open))
            {

                System.Xml.Serialization.XmlSerializer m_xml = new System.Xml.Serialization.XmlSerializer(type);
                val = m_xml.Deserialize(fr);
                fr.Close();
            }

            return val;
        }

        /// <summary>
        /// Unzip a Gzip Archive to bytes
        /// </summary>
        /// <param name="zippedData"></param>
        /// <returns></returns>
        public static byte[] GzipDecompress(byte[] zippedData)
        {
            using (var zipMemStream = new System.IO.MemoryStream(zippedData))
            using (var gzipStream = new System.IO.Compression.GZipStream(zipMemStream, System.IO.Compression.CompressionMode.Decompress))
            using (var rawMemStream = new System.IO.MemoryStream())
            {
                // Reading in 1 KB blocks until Read returns 0 handles output of any size.
                var block = new byte[1024];

                while (true)
                {
                    var bytesRead = gzipStream.Read(block, 0, block.Length);

                    if (bytesRead <= 0)
                    {
                        break;
                    }
                    else
                    {
                        rawMemStream.Write(block, 0, bytesRead);
                    }
                }

                gzipStream.Close();

                return rawMemStream.ToArray();
            }
        }

    }
}
