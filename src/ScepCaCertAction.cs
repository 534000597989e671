/*
 * Describes the SCEP GetCACert request that SkmScep hands to CaCertWork when no CA certificate is
 * supplied. The parameters are fixed, the URL and POST choice are set at construction, and the
 * user agent, proxy and TLS callback can be set afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;

namespace keymanagerScep
{
    class ScepCaCertAction : IScepAction
    {
        public string UserAgent { get; set; }

        public string Url { get; }

        private readonly bool mUsePost;

        /// <summary>
        /// Holds host, user and password in Item1 to Item3. Null means no proxy.
        /// </summary>
        public Tuple<string, string, string> Proxy { get; set; }

        public RemoteCertificateValidationCallback ServerCertificateValidationCallback { get; set; }

        public ScepCaCertAction(string url, bool post)
        {
            Url = url;
            mUsePost = post;
        }

        public Dictionary<string, string> GetParameters()
        {
            // GetCACert needs no payload, so message is a fixed filler string.
            return new Dictionary<string, string>
            {
                {"operation", "GetCACert"},
                {"message", "ignored"}
            };
        }

        public string GetUrl()
        {
            return Url;
        }

        public string GetUserAgent()
        {
            return UserAgent;
        }

        public bool GetProxy(out string host, out string user, out string password)
        {
            // With no proxy, all outputs are null and false is returned.
            if (Proxy == null)
            {
                host = null;
                user = null;
                password = null;
                return false;
            }
            host = Proxy.Item1;
            user = Proxy.Item2;
            password = Proxy.Item3;
            return true;
        }

        public bool UsePost()
        {
            return mUsePost;
        }
    }
}
