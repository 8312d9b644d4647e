using System;
using System.Collections.Specialized;
using System.Net;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// Percent coding of URL parts and query strings.
    /// </summary>
    internal static class UrlUtility
    {
        public static string UrlEncode(string value)
        {
            return WebUtility.UrlEncode(value);
        }

        public static string UrlDecode(string value)
        {
            return WebUtility.UrlDecode(value);
        }

        /// <summary>
        /// Splits "a=1&amp;b=2" (a leading '?' allowed) into decoded names and values; a pair is
        /// split at its first '=' only, and a name without '=' gets an empty value.
        /// </summary>
        public static NameValueCollection ParseQueryString(string query)
        {
            var result = new NameValueCollection();
            if (string.IsNullOrEmpty(query))
            {
                return result;
            }

            foreach (var pair in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int index = pair.IndexOf('=');
                if (index < 0)
                {
                    result.Add(UrlDecode(pair), "");
                }
                else
                {
                    result.Add(UrlDecode(pair.Substring(0, index)), UrlDecode(pair.Substring(index + 1)));
                }
            }

            return result;
        }
    }
}
