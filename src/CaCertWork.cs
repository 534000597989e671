/*
 * Downloads a CA certificate with a SCEP GetCACert action and checks that the reply parses as a
 * certificate and is inside its validity period. It then keeps the certificate's DER encoding, in
 * Base64, in a static property. When the reply is missing, GetConnectionError turns the
 * connection's state into a proxy-authentication error, a TLS error or the given fallback code.
 */
using System;
using System.Net;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.X509;

namespace keymanagerScep
{
    class CaCertWork
    {
        /// <summary>
        /// GetCACertでダウンロードしたCA証明書(Base64)
        /// </summary>
        /// <remarks>
        /// 入力にCA証明書がない場合、SendCsrで使う
        /// </remarks>
        public static string DownloadedCaCert { get; private set; }

        /// <summary>
        /// CA証明書をダウンロードして有効期間をチェックする
        /// </summary>
        /// <param name="log">ログ出力</param>
        /// <param name="action">GetCACertのアクション</param>
        /// <returns>処理結果</returns>
        public Error VerifyCaCertAndDownload(Action<string> log, ScepCaCertAction action)
        {
            // The connection writes to its own new Log, not to the log delegate given to this
            // method.
            var connection = new Connection(new Log());
            var response = connection.DoFormAction(action);
            // A null response means no reply could be used, so the connection's state decides
            // which error comes back.
            if (response == null)
            {
                return GetConnectionError(connection, Error.DownloadCaCertScepFailed);
            }
            X509Certificate caCert;
            try
            {
                // A parse exception and a null result both leave caCert null, so both take the
                // same error branch below.
                caCert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(response.Body));
            }
            catch (CertificateException)
            {
                caCert = null;
            }
            if (caCert == null)
            {
                log("The response is not a CA certificate.");
                return Error.DownloadCaCertScepFailed;
            }
            try
            {
                // CheckValidity compares against the current time and throws a
                // CertificateException subtype for an expired or not-yet-valid certificate.
                caCert.CheckValidity();
            }
            catch (CertificateException ex)
            {
                log("CA certificate is out of its validity period. (" + ex.Message + ")");
                return Error.DownloadCaCertScepFailed;
            }
            log("CA certificate subject: " + caCert.SubjectDN);
            // Set only after every check passes, so a failed call leaves the value from the last
            // successful call.
            DownloadedCaCert = Convert.ToBase64String(caCert.GetEncoded());
            return Error.Success;
        }

        /// <summary>
        /// 応答がない通信の処理結果
        /// </summary>
        /// <param name="connection">通信</param>
        /// <param name="otherwise">プロキシ認証・TLSのエラー以外の処理結果</param>
        /// <returns>処理結果</returns>
        public static Error GetConnectionError(Connection connection, Error otherwise)
        {
            // The proxy check comes first, so a 407 status wins even when a TLS mismatch is also
            // recorded.
            if (connection.GetHttpStatusCode() == HttpStatusCode.ProxyAuthenticationRequired)
            {
                return Error.ProxyAuthenticationRequiredError;
            }
            if (connection.IsExist_MismatchTlsVersionError())
            {
                return Error.SecureChannelError;
            }
            return otherwise;
        }
    }
}
