/*
 * Exposes the native enrollment entry point. KeyManagerProcess initializes logging, rejects a
 * missing or zero-sized output buffer and parses the JSON input with InputWork. It then gets an
 * RSA key: a new one when no certificate ID is given, otherwise an existing one of the requested
 * size. Without a supplied CA certificate it downloads and verifies one through CaCertWork; with
 * one, it checks that the subject key identifier equals the SHA-1 of the public key. SendCsr then
 * produces the final code and output. Results are Error values cast to uint, and any exception
 * becomes Unknown. FreeBuffer releases a pointer with Marshal.FreeHGlobal.
 */
using System;
using System.Net;
using System.Linq;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.X509.Store;

namespace keymanagerScep
{
    public class SkmScep
    {
        /// <summary>
        /// Exported with the cdecl convention. Native callers get the uint result, and the output
        /// size through outSizeResult.
        /// </summary>
        [DllExport(CallingConvention.Cdecl)]
        private static uint KeyManagerProcess(
            uint methodId, // メソッド識別子
            [MarshalAs(UnmanagedType.LPStr)] string inJson, // パラメータ情報(入力IF)
            uint outSize, // outBufferのメモリサイズ
            IntPtr outBuffer, // パラメータ情報(出力IF)
            out uint outSizeResult // outBufferのメモリ出力サイズ
            )
        {
            // Zeroed first so that every early return reports no output bytes.
            outSizeResult = 0;
            // Created outside try so that the catch and finally blocks can log.
            var log = new Log();
            // Captured by the validation delegate below and set when it rejects a server
            // certificate. This lets a failed CA download be reported as that specific error.
            var bExist_ServerCertValidationCheckError = false;
            try
            {
                // A logging setup failure is returned directly, before any message is written.
                var initResult = LogWork.Instance.Init();
                if (initResult != Error.Success)
                {
                    return (uint)initResult;
                }
                log.Output(@"Entry: KeyManagerProcess");
                log.Output("Purpose: SCEP Cert Enroll");
                // The buffer checks come before input parsing. A null pointer returns
                // OutBufferNull (4), and a zero size returns OutBufferSizeNull (3).
                if (outBuffer == IntPtr.Zero)
                {
                    log.Output("outBuffer is null.");
                    return (uint)Error.OutBufferNull;
                }
                if (outSize == 0)
                {
                    log.Output("outBufferSize is 0.");
                    return (uint)Error.OutBufferSizeNull;
                }
                log.Output("outBufferSize is " + outSize);

                var inputWorker = new InputWork { Log = log };
                // Parses inJson for methodId into the InputWork properties read below. Any failure
                // code ends the call.
                var result = inputWorker.RetrieveRequestContent(methodId, inJson);
                if (result != Error.Success)
                {
                    log.Output("Exit: KeyManagerProcess. result = " + result);
                    return (uint)result;
                }

                log.Output("realUrl: " + inputWorker.Url);
                log.Output("useMachineStore: " + inputWorker.UseMachineStore);
                log.Output("CertId: " + inputWorker.CertId);
                log.Output("CANickName: " + inputWorker.KeyCANickName);
                log.Output("ByodMachineName: " + inputWorker.ByodMachineName);
                // CSR情報
                log.Output("KeyUsage: " + inputWorker.KeyUsage);
                log.Output("SubjectAlternativeNames.IpAddress: " + inputWorker.SubjectAlternativeNames.IpAddress);
                log.Output("SubjectAlternativeNames.OtherName: " + inputWorker.SubjectAlternativeNames.OtherName);
                log.Output("SubjectAlternativeNames.Rfc822Name: " + inputWorker.SubjectAlternativeNames.Rfc822Name);
                log.Output("Subject.C: " + inputWorker.Subject.C);
                log.Output("Subject.O: " + inputWorker.Subject.O);
                log.Output("Subject.ST: " + inputWorker.Subject.ST);
                log.Output("Subject.L: " + inputWorker.Subject.L);
                log.Output("Subject.OU: " + inputWorker.Subject.OU);
                log.Output("Subject.CN: " + inputWorker.Subject.CN);

                RSACryptoServiceProvider rsaCryptoServiceProvider;
                // A null or empty CertId means a new key is generated with the requested size and
                // provider. Otherwise an existing key must be found.
                if (string.IsNullOrEmpty(inputWorker.CertId))
                {
                    // 鍵情報を見つけられないなら生成
                    log.Output("Search key information failed. creating key info publicExponent: " + inputWorker.PublicExponent + ", KeySize:" + inputWorker.KeySize);
                    rsaCryptoServiceProvider = KeyInfoWork.CreateKeyInfo(
                                inputWorker.KeySize,
                                inputWorker.CryptoProviderName,
                                inputWorker.CryptoProviderType,
                                inputWorker.UseMachineStore);

                    // ToXmlString(false) writes only the public modulus and exponent to the log.
                    log.Output("Save the RSA parameters to the adjuster computer. PublicKey:" + rsaCryptoServiceProvider.ToXmlString(false));
                }
                else
                {
                    // 鍵情報を見つけたら使用するようにする（このまま使う）
                    log.Output("Search key information. certId:" + inputWorker.CertId);
                    // Returns NotFoundPrivateKey or IncorrectKeySize on failure, and then the out
                    // key is null and the call ends here.
                    result = KeyInfoWork.SearchKeyInfo(
                        inputWorker.CertId,
                        inputWorker.KeySize,
                        inputWorker.UseMachineStore,
                        out rsaCryptoServiceProvider);
                    if (result != Error.Success)
                    {
                        // Formatting an enum with "X" prints its value as eight hex digits, so
                        // IncorrectKeySize gives 0000000D. The plain concatenation on the next
                        // line prints the name instead.
                        log.Output("detected error on acquiring RSA parameters from the adjuster computer. result = 0x" + result.ToString("X"));
                        log.Output("Exit: KeyManagerProcess. 0x" + result);
                        return (uint)result;
                    }
                    log.Output("completed acquiring RSA parameters from the adjuster computer. PublicKey:" + rsaCryptoServiceProvider.ToXmlString(false));
                }

                // The config carries what SendCsr needs. A null caCert selects the download path
                // below.
                var config = new ScepCertConfig
                {
                    Subject = inputWorker.Subject,
                    Rsa = rsaCryptoServiceProvider,
                    KeyUsage = inputWorker.KeyUsage,
                    IpAddress = inputWorker.SubjectAlternativeNames.IpAddress,
                    RFC822Name = inputWorker.SubjectAlternativeNames.Rfc822Name,
                    OtherName = inputWorker.SubjectAlternativeNames.OtherName,
                    Url = inputWorker.Url,
                    ByodMachineName = inputWorker.ByodMachineName,
                    KeyCANickName = inputWorker.KeyCANickName,
                    caCert = inputWorker.CaCert.Value,
                };

                // サーバー証明書チェックをしない場合は、チェックを無効化します。
                config.ServerCertificateValidationCallback =
                    delegate (object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                        System.Security.Cryptography.X509Certificates.X509Chain chain,
                        SslPolicyErrors sslPolicyErrors)
                    {
                        // 仕様書通り
                        // 認証エラーが発生した際の結果に問わらずSSL/TLS接続でサーバー証明書チェックエラーが発生した場合、
                        // もしくはプロキシプロトコル上にてエラーが発生した場合、処理結果に「デジタル署名を用いた
                        // 改ざんチェックエラー(サーバー証明書チェックエラー)」を返却します。
                        if (inputWorker.CheckServerCert && sslPolicyErrors != SslPolicyErrors.None)
                        {
                            // The connection is refused only when the check is switched on and an
                            // SSL policy error is seen. The flag records this for the error
                            // mapping below.
                            bExist_ServerCertValidationCheckError = true;
                            log.Output("Detect error of server certificate validation.");
                            return false;
                        }
                        // With checking off, or with no policy errors, the certificate is
                        // accepted.
                        return true;
                    };
                // With no CA certificate given, one is fetched by a GetCACert request. That
                // request uses the input's proxy, user agent and POST preference, plus this
                // validation callback.
                if (config.caCert == null)
                {
                    // 証明書検証を行います。
                    var caWork = new CaCertWork();
                    var res = caWork.VerifyCaCertAndDownload((string message) => { log.Output(message); },
                        new ScepCaCertAction(config.Url, inputWorker.PreferPost)
                        {
                            Proxy = inputWorker.Proxy,
                            UserAgent = inputWorker.UserAgent,
                            ServerCertificateValidationCallback = config.ServerCertificateValidationCallback
                        });

                    if (res != Error.Success)
                    {
                        // A rejected server certificate takes precedence over whatever code the
                        // download returned, giving ServerCertValidationCheckError (17).
                        if (bExist_ServerCertValidationCheckError)
                        {
                            return (uint)Error.ServerCertValidationCheckError;
                        }
                        return (uint)res;
                    }
                }
                else
                {
                    // RFC 5280 4.1.2.2
                    var encodeCaCert = System.Convert.FromBase64String(config.caCert);
                    // The supplied CA certificate is base64 DER. Invalid base64 throws
                    // FormatException, which the catch turns into Unknown.
                    var caX509Cert = new X509CertificateParser().ReadCertificate(encodeCaCert);
                    log.Output("Subject Key Identifier of cs certificate.");
                    // GetExtensionValue returns the extension's outer octet string, or null when
                    // the certificate has no subject key identifier. The null case is treated as
                    // ImportCertFailed (9).
                    var caSubjectKeyIdentifier = caX509Cert.GetExtensionValue(X509Extensions.SubjectKeyIdentifier);
                    if (caSubjectKeyIdentifier == null)
                    {
                        log.Output("Cs certificate does not have subject key identifier.");
                        return (uint)Error.ImportCertFailed;
                    }
                    // The extension value is itself a DER OCTET STRING, so it is decoded once more
                    // to reach the raw identifier bytes.
                    var subjectKeyIdentifierByte = (Asn1OctetString.GetInstance(Asn1OctetString.FromByteArray(caSubjectKeyIdentifier.GetOctets()))).GetOctets();
                    // RFC 5280 4.2.1.2
                    var sha1 = new SHA1Managed();
                    // Hashes the contents of the subject public key bit string, without its tag,
                    // length or unused-bits byte, which gives 20 bytes.
                    var caHashIdentifier = sha1.ComputeHash(caX509Cert.CertificateStructure.SubjectPublicKeyInfo.PublicKeyData.GetBytes());
                    log.Output(string.Format("Subject Key Identifier:{0}, hash of public key:{1}", BitConverter.ToString(subjectKeyIdentifierByte), BitConverter.ToString(caHashIdentifier)));
                    // Lengths are compared first, so an identifier that is not 20 bytes long
                    // mismatches without the byte loop. Otherwise every byte is compared.
                    var mismatch = subjectKeyIdentifierByte.Length != caHashIdentifier.Length;
                    if (!mismatch)
                    {
                        for (int i = 0; i < subjectKeyIdentifierByte.Length; i++)
                        {
                            mismatch = mismatch || subjectKeyIdentifierByte[i] != caHashIdentifier[i];
                        }
                    }
                    // Any difference rejects the supplied certificate with ImportCertFailed (9).
                    if (mismatch)
                    {
                        log.Output("Subject key identifier is mismatch hash of public key.");
                        return (uint)Error.ImportCertFailed;
                    }
                }
                // The Error returned by SendCsr becomes the call's result. SendCsr receives the
                // buffer and its size and sets outSizeResult.
                return (uint)inputWorker.SendCsr(
                    out outSizeResult,
                    outSize,
                    outBuffer,
                    config);
            }
            catch (Exception ex)
            {
                // Any exception is logged with its text and stack trace and reported as Unknown
                // (1).
                log.Output(@"**** Unknown Error **** "
                    + ex.ToString()
                    + @"
"
                    + @"StackTrace:"
                    + @"
-----
"
                    + ex.StackTrace
                    + @"
-----"
                    );
                return (uint)Error.Unknown;
            }
            finally
            {
                // Runs on every return path, including the early returns inside try.
                log.Output(@"Exit: KeyManagerProcess.");
            }
        }
        [DllExport(CallingConvention.Cdecl)]
        public static void FreeBuffer(IntPtr szOut)
        {
            // A zero pointer is ignored. Any other pointer is released with FreeHGlobal, so it
            // must come from memory allocated for that function.
            if (szOut != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(szOut);
            }
        }
    }
}
