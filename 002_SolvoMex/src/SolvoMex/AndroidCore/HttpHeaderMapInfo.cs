/*
 * Stores HTTP headers so they can be looked up case-insensitively while keeping the spelling they
 * were set with. HeaderMap maps the original name to its value, and HeaderKeyMap maps the
 * lower-cased name to that original. Set and Remove keep the two maps in step, and
 * RalmetraHeaderMap holds separate values that Clone copies along.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoMex.AndroidCore
{
    public class HttpHeaderMapInfo
    {
        private Dictionary<string, string> HeaderKeyMap = new Dictionary<string, string>();
        private Dictionary<string, string> HeaderMap = new Dictionary<string, string>();
        public Dictionary<string, string> RalmetraHeaderMap = new Dictionary<string, string>();
        public bool AutoHandleRalmetraHeaderBySend = true;
        /// <summary>
        /// Returns the spelling under which a header was stored, or the key as given if no stored
        /// name matches.
        /// </summary>
        public string GetOrgKey(string key)
        {
            if (HeaderKeyMap.ContainsKey(key.ToLower()))
            {
                return HeaderKeyMap[key.ToLower()];
            }
            return key;
        }



        public void Set(string key, string val)
        {
            // Removing first drops any earlier spelling, so Set("content-type", v) after
            // Set("Content-Type", u) leaves a single entry named content-type. Without this step,
            // Add would throw on the duplicate key.
            Remove(key);
            HeaderMap.Add(key, val);
            HeaderKeyMap.Add(key.ToLower(), key);
        }

        public void Remove(string key)
        {
            if (HeaderKeyMap.ContainsKey(key.ToLower()))
            {
                var OrgKey = HeaderKeyMap[key.ToLower()];
                if (HeaderMap.ContainsKey(OrgKey))
                {
                    HeaderMap.Remove(OrgKey);
                }
                HeaderKeyMap.Remove(key.ToLower());
            }
            // This also catches a key stored in HeaderMap under its exact spelling that has no
            // lower-case entry.
            if (HeaderMap.ContainsKey(key))
            {
                HeaderMap.Remove(key);
            }
        }

        public bool ContainsKey(string key)
        {
            if (HeaderKeyMap.ContainsKey(key.ToLower()))
            {
                key = HeaderKeyMap[key.ToLower()];
            }
            if (HeaderMap.ContainsKey(key))
            {
                return true;
            }
            return false;
        }

        public string Get(string key)
        {
            if (HeaderKeyMap.ContainsKey(key.ToLower()))
            {
                key = HeaderKeyMap[key.ToLower()];
            }
            if (HeaderMap.ContainsKey(key))
            {
                return HeaderMap[key];
            }
            return null;
        }

        public void SetRalmetraHeader(string key, string val)
        {
            RalmetraHeaderMap[key] = val;
        }

        /// <summary>
        /// Returns a copy, so callers can change it without affecting this instance.
        /// </summary>
        public Dictionary<string, string> GetAll()
        {
            return new Dictionary<string, string>(HeaderMap);
        }

        public string[] GetAllLowerKeys()
        {
            return HeaderKeyMap.Keys.ToArray();
        }

        public string[] GetAllOrgKeys()
        {
            return HeaderMap.Keys.ToArray();
        }

        public HttpHeaderMapInfo Clone()
        {
            var dest = new HttpHeaderMapInfo();
            foreach(var key in GetAllOrgKeys())
            {
                dest.Set(key, Get(key));
            }
            foreach(var key in RalmetraHeaderMap.Keys)
            {
                dest.SetRalmetraHeader(key, RalmetraHeaderMap[key]);
            }
            return dest;
        }
    }
}
