/*
 * Data holders with no logic: ReturnData groups Headers, a raw cookies string, a list of cookie
 * objects, a result and a statuscode, and each cookie object is described by the two classes
 * below.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace galriRio
{
    public class ReturnData
    {
        /// <summary>
        /// Headers is a public field rather than a property, and it is typed as object, so callers
        /// must cast it.
        /// </summary>
        public System.Object Headers;

        public string cookies { get; set; }

        public List<BgBrowserRetCookieModelEx> cookieObjects { get; set; }
        public string result { get; set; }
        public string statuscode { get; set; }

    }


    /// <summary>
    /// Extends the base cookie fields with a Domain string.
    /// </summary>
    public class BgBrowserRetCookieModelEx : BgBrowserRetCookieModel
    {
        public string Domain { get; set; }
    }
    public class BgBrowserRetCookieModel
    {
        public string name { get; set; }
        public string value { get; set; }
        public string path { get; set; }

        /// <summary>
        /// HttpOnly and Secure default to false, while expires stays an unparsed string.
        /// </summary>
        public bool HttpOnly { get; set; }
        public string expires { get; set; }
        public bool Secure { get; set; }
    }
}
