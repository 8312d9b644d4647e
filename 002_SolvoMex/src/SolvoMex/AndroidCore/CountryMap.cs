/*
 * Holds two-letter country code constants for China and Japan; it defines nothing else.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using HtmlAgilityPack;
using System.Net.Sockets;

namespace SolvoMex.AndroidCore
{
    internal class CountryMap
    {
        public const string China = "CN";
        public const string Japan = "JP";
    }
}
