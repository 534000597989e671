using System.Collections.Generic;

namespace keymanagerScep
{
    interface IScepAction
    {
        Dictionary<string, string> GetParameters();

        bool UsePost();
        string GetUrl();
        string GetUserAgent();
        bool GetProxy(out string host, out string user, out string password);
    }
}
