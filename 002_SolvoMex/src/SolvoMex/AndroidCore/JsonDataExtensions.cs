using LitJson;

namespace SolvoMex.AndroidCore
{
    internal static class JsonDataExtensions
    {
        /// <summary>
        /// True when each key exists in turn along the path through nested objects and the last
        /// holds a value; false as soon as a step is missing or is not an object, or for a null.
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

            return data != null;
        }
    }
}
