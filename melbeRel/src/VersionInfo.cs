/*
 * Collects named version values and turns them into an update query string, using only a fixed
 * list of parameter names in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Linq;
using System.Web;
using DTuneInterface; 

namespace melbeRel
{
    public class VersionInfo
    {
        readonly string _UpdateUrl;
        NameValueCollection _VerParams;
        /// <summary>
        /// These names fix both which values reach the URL and their order; keys outside this list
        /// are still returned by VerParams.
        /// </summary>
        string[] _UpdateUrlParams = new string[] { "BUILD", "SDKBUILD", "MFGID", "ULANG", "ILANG", "MFG", "NDevDesc", "NDrvDesc", "NDrvDate", "VER", "OS", "IE", "COUNT" };

        public VersionInfo(string UpdateUrl)
        {
            _UpdateUrl = UpdateUrl;
            _VerParams = new NameValueCollection();
        }

        /// <summary>
        /// The base is trimmed of trailing spaces and '?', then one '?' is added. Values are
        /// escaped and empty ones skipped, so VER="1.0" and OS="10" give "base?VER=1.0&amp;OS=10".
        /// With no values the result ends in '?'.
        /// </summary>
        public string ToUpdateUrl()
        {
            string retUrl = _UpdateUrl.TrimEnd(new char[] { ' ', '?'});
            StringBuilder sb = new StringBuilder(retUrl);
            sb.Append("?");
            foreach (string param in _UpdateUrlParams)
            {
                string value = FindParam(param);
                if (!string.IsNullOrEmpty(value))
                {
                    sb.AppendFormat("{0}={1}&", param, Uri.EscapeDataString(value));
                }
            }                        
            return sb.ToString().TrimEnd(new char[] { '&' });
        }

        /// <summary>
        /// Adding an existing key appends to it, so VER added as "1" and then "2" reads back as
        /// "1,2".
        /// </summary>
        public void IncludeParam(string key, string value)
        {
            _VerParams.Add(key, value);
        }

        public IEnumerable<KeyValuePair<string, string>> VerParams
        {
            get
            {
                string[] keys = _VerParams.AllKeys;
                foreach (string key in keys)
                {
                    yield return new KeyValuePair<string,string>(key, _VerParams[key]);
                }
            }
        }

        /// <summary>
        /// Returns null for an absent key, and matches keys without regard to case.
        /// </summary>
        public string FindParam(string param)
        {
            return _VerParams[param];
        }
    }
}
