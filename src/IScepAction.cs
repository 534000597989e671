/*
 * Describes one SCEP HTTP request: its query parameters, the GET or POST choice, the URL, the user
 * agent, optional proxy credentials and the TLS server certificate callback.
 */
using System.Collections.Generic;
using System.Net.Security;

namespace keymanagerScep
{
    interface IScepAction
    {
        Dictionary<string, string> GetParameters();

        bool UsePost();
        string GetUrl();
        string GetUserAgent();
        bool GetProxy(out string host, out string user, out string password);
        RemoteCertificateValidationCallback ServerCertificateValidationCallback { get; }
    }
}
