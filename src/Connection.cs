/*
 * Sends one SCEP action's parameters to its server over HTTP, as a form POST or as a GET query,
 * and returns the response body Base64-encoded. A cookie container shared by every Connection
 * carries cookies from one request to the next. Each call first resets the stored HTTP status and
 * the TLS-mismatch flag, then records them, so GetHttpStatusCode and
 * IsExist_MismatchTlsVersionError describe only the latest DoFormAction. Errors are logged and
 * turn into a null result.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace keymanagerScep
{
  internal class Connection
  {
    private Log mLog;

    public Connection(Log log) { mLog = log; }

    public Response DoFormAction(IScepAction action)
    {
      mE_httpStatusCode = System.Net.HttpStatusCode.OK;
      mb_Exist_MismatchTlsVersionError = false;
      try
      {
        WebProxy proxyObj = null;
        string proxy_server;
        string proxy_user_id;
        string proxy_user_pass;
        // プロキシ情報の取得
        if (action.GetProxy(out proxy_server, out proxy_user_id, out proxy_user_pass))
        {
          // ユーザー認証情報を持つプロキシオブジェクトの作成
          proxyObj = new WebProxy("http://" + proxy_server, false, null, new NetworkCredential(proxy_user_id, proxy_user_pass));
        }

        // Keys and values are URL-encoded as UTF-8 before joining, so a value "a b" becomes "a+b".
        // The second encoded pair is then written to the log.
        var data = action.GetParameters().Select(item => HttpUtility.UrlEncode(item.Key, Encoding.UTF8) + "=" + HttpUtility.UrlEncode(item.Value, Encoding.UTF8)).ToList();
        mLog.Output("Client cert request");
        mLog.Output(data[1]);
        string send_str = String.Join("&", data);

        HttpWebRequest webReq = null;
        if (action.UsePost())
        {
          // The URL-encoded string is pure ASCII, so ASCII bytes match its characters one to one
          // and ContentLength equals its length.
          var srcData = Encoding.ASCII.GetBytes(send_str);
          webReq = CreateHttpWebRequest(action.GetUrl(), proxyObj);
          webReq.UserAgent = action.GetUserAgent();
          webReq.ServerCertificateValidationCallback = action.ServerCertificateValidationCallback;
          webReq.Method = "POST";
          webReq.ContentType = "application/x-www-form-urlencoded";
          webReq.ContentLength = srcData.Length;

          using (var reqStream = webReq.GetRequestStream())
          {
            reqStream.Write(srcData, 0, srcData.Length);
          }
        }
        else
        {
          webReq = CreateHttpWebRequest(String.Format("{0}?{1}", action.GetUrl(), send_str), proxyObj);
          webReq.UserAgent = action.GetUserAgent();
          webReq.ServerCertificateValidationCallback = action.ServerCertificateValidationCallback;
          webReq.Method = "GET";
        }

        string base64Data;
        var statusCode = SendReturnBase64(webReq, out base64Data);
        mE_httpStatusCode = statusCode;
        // The request used the shared container, so reading it back keeps cookies set by the
        // response for later calls.
        mCookie = webReq.CookieContainer;

        return new Response()
        {
          Body = base64Data,
        };
      }
      catch (Exception ex)
      {
        mLog.Output(String.Format("SCEP action failed.({0})", ex.Message));
        var webEx = ex as WebException;
        // SecureChannelFailure is how a failed TLS handshake surfaces, such as one with a server
        // refusing the offered TLS version.
        if (webEx != null && System.Net.WebExceptionStatus.SecureChannelFailure == webEx.Status)
        {
          mb_Exist_MismatchTlsVersionError = true;
        }
        // GetResponse throws WebException for error statuses such as 4xx and 5xx, so the real
        // status code is taken from the attached response.
        if (webEx != null && webEx.Response != null)
        {
          mE_httpStatusCode = ((HttpWebResponse)webEx.Response).StatusCode;
        }
      }
      return null;
    }
    private HttpWebRequest CreateHttpWebRequest(string url, WebProxy proxy)
    {
      HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(url);
      webReq.CookieContainer = mCookie;

      if (proxy != null)
        webReq.Proxy = proxy;
      else
      {
        // Without a proxy, the process-wide default proxy is cleared, which also affects requests
        // created later elsewhere in the process.
        WebRequest.DefaultWebProxy = null;
      }
      return webReq;
    }
    private HttpStatusCode SendReturnBase64(HttpWebRequest webReq, out string responseBody)
    {
      HttpWebResponse webRes = (HttpWebResponse)webReq.GetResponse();
      // A success status other than 200, such as 204, gives an empty body and is returned as is.
      if (webRes.StatusCode != HttpStatusCode.OK)
      {
        responseBody = "";
        return webRes.StatusCode;
      }
      // Copies the stream in 1024-byte chunks until Read returns 0, so bodies of any length are
      // collected.
      var response = new byte[1024];
      using (var ms = new System.IO.MemoryStream())
      {
        using (var ss = webRes.GetResponseStream())
        {
          while (true)
          {
            var byteRead = ss.Read(response, 0, response.Length);
            if (byteRead == 0)
            {
              break;
            }
            ms.Write(response, 0, byteRead);
          }

        }
        responseBody = System.Convert.ToBase64String(ms.ToArray());
      }
      return webRes.StatusCode;
    }
    private static CookieContainer mCookie = new CookieContainer();

    // Http Status Code
    private HttpStatusCode mE_httpStatusCode;
    public HttpStatusCode GetHttpStatusCode() { return mE_httpStatusCode; }

    // テストポンドに対してTLS1.0, 1.1で繋げようとしたときにでる例外を覚えておく
    private bool mb_Exist_MismatchTlsVersionError;
    public bool IsExist_MismatchTlsVersionError() { return mb_Exist_MismatchTlsVersionError; }
  }

}
