using LitJson;

namespace SolvoMex.AndroidCore
{
    internal static class JsonDataExtensions
    {
        /// <summary>
        /// True when each key exists in turn along the path through nested objects; false as soon
        /// as a step is missing or is not an object.
        /// </summary>
        public static bool ContainsKeyPath(this JsonData data, params string[] path)
        {
            foreach (var key in path)
            {
                if (data == null || !data.IsObject || !data.ContainsKey(key))
                {
                    return false;
                }

                data = data[key];
            }

            return true;
        }
    }
}
