using System.IO;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// A Helper Class to Load Application Resources.
    /// </summary>
    public class ResourceHelper
    {
        /// <summary>
        /// Read Bytes of a Resource.
        /// </summary>
        /// <param name="ResourcePath"></param>
        /// <returns></returns>
        public static byte[] GetResourceBytes(string ResourcePath)
        {
            try
            {
                // Builds the manifest name, e.g. "js/a.js" gives
                // "SolvoMex.AndroidCore.Resources.Resources.js.a.js".
                var resourceName = Path.Combine("SolvoMex.AndroidCore", "Resources", "Resources", ResourcePath).Replace('\\', '.').Replace('/', '.');

                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // A missing resource gives a null stream; the resulting exception is caught
                    // and null is returned.
                    byte[] bytes = new byte[stream.Length];
                    // A single Read may return fewer bytes than requested; the rest of the array
                    // would then stay zero.
                    stream.Read(bytes, 0, bytes.Length);
                    return bytes;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Get Text File from Resource.
        /// </summary>
        /// <param name="ResourcePath"></param>
        /// <returns></returns>
        public static string GetTextFile(string ResourcePath)
        {
            // A missing resource passes null to GetString, which throws.
            return System.Text.Encoding.UTF8.GetString(GetResourceBytes(ResourcePath));
        }

        /// <summary>
        /// Gets the JavaScript.
        /// </summary>
        /// <param name="ResourcePath">The resource path.</param>
        /// <returns></returns>
        public static string GetJavascript(string ResourcePath)
        {
            string FileName = Path.GetFileNameWithoutExtension(ResourcePath);

            // The check ignores case, so "app-MIN.js" is kept as is while "app.js" becomes
            // "app-min.js".
            if (!FileName.ToLower().EndsWith("-min"))
            {
                // Add -min

                ResourcePath = Path.Combine(Path.GetDirectoryName(ResourcePath), FileName + "-min" + Path.GetExtension(ResourcePath));
            }

            return System.Text.Encoding.UTF8.GetString(GetResourceBytes(ResourcePath));
        }
    }
}
