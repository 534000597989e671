/*
 * Turns a JSON request into checked settings for SCEP certificate enrollment, then sends a CSR
 * built from them and installs the issued certificate. RetrieveRequestContent passes the text to
 * Parse. Parse fills defaults with InitInput, looks up the provider type with
 * GetCryptoProviderType and validates with CheckData before it assigns any property. SendCsr reads
 * those properties, together with a ScepCertConfig, to build the request. It sends the request
 * through Connection, imports and installs the response, and copies the result into a
 * caller-supplied native buffer. Parse must therefore succeed before SendCsr is called, and the
 * Log setter must be used beforehand for validation messages to be written.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace keymanagerScep
{
    /// <summary>
    /// 処理に使う情報
    /// </summary>
    /// <remarks>
    /// 入力JSONデータから処理に使う情報を作る
    /// </remarks>
    internal class InputWork
    {
        /// <summary>
        /// Set only through the write-only Log property; while null, CheckData's messages are
        /// dropped and SendCsr passes null on to the SCEP action.
        /// </summary>
        private ILog mLog;


        /// <summary>
        /// 証明書の更新
        /// </summary>
        public bool Update { get; private set; }

        /// <summary>
        /// コンピュータストアを使用
        /// </summary>
        public bool UseMachineStore { get; private set; }

        /// <summary>
        /// 更新元の証明書のThumbprint
        /// </summary>
        public string CertId { get; private set; }

        /// <summary>
        /// SCEPサーバURL
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// POST送信
        /// </summary>
        /// <remarks>
        /// falseの場合、GET送信
        /// </remarks>
        public bool PreferPost { get; private set; }

        /// <summary>
        /// 通信プロキシ情報
        /// </summary>
        public ProxyWork Proxy { get; private set; }

        /// <summary>
        /// 通信で使うTLSのバージョン
        /// </summary>
        public System.Net.SecurityProtocolType Tls { get; private set; }

        /// <summary>
        /// 鍵長(RSA)
        /// </summary>
        public uint KeySize { get; private set; }

        /// <summary>
        /// 鍵タイプ(RSAのみ)
        /// </summary>
        public string KeyType { get; private set; }

        /// <summary>
        /// 鍵用途
        /// </summary>
        public uint KeyUsage { get; private set; }

        /// <summary>
        /// 証明書情報(リクエストデータ)
        /// </summary>
        public Subject Subject { get; private set; }

        /// <summary>
        /// 証明書情報(SANの拡張フィールド)
        /// </summary>
        /// <remarks>
        /// Key: SANのフィールド名コード
        /// Value: SANのフィールド値
        /// </remarks>
        public Dictionary<string, string> SubjectAltNameDic { get; private set; }

        /// <summary>
        /// 証明書情報(SAN)
        /// </summary>
        public SubjectAlternativeNames SubjectAlternativeNames { get; private set; }

        /// <summary>
        /// 証明書情報(SMimeCapabilityの拡張フィールド)
        /// </summary>
        /// <remarks>
        /// Ket: オブジェクト識別子
        /// Value: ビット数(nullの場合、ビット数を付けない)
        /// </remarks>
        public Dictionary<string, int?> SMimeCapDic { get; private set; }

        /// <summary>
        /// PKIOperationのパラメータ
        /// </summary>
        public string Challenge { get; private set; }

        /// <summary>
        /// ログファイル
        /// </summary>
        public string LogPath { get; private set; }

        /// <summary>
        /// ログ出力
        /// </summary>
        public ILog Log { set => mLog = value; }

        /// <summary>
        /// Assigned only when update is false; on update runs these keep their default values (null
        /// and 0).
        /// </summary>
        public string CryptoProviderName { get; private set; }
        public int CryptoProviderType { get; private set; }

        /// <summary>
        /// Debug gets a false default from InitInput, while CheckServerCert is read straight from
        /// checkServerCertificate without any default.
        /// </summary>
        public bool Debug { get; private set; }
        public bool CheckServerCert { get; private set; }

        /// <summary>
        /// SSL/TLS有効
        /// </summary>
        public bool IsHttpsUrl { get; private set; }

        /// <summary>
        /// CA証明書(Base64のDER)
        /// </summary>
        /// <remarks>
        /// Valueは入力にない場合、null
        /// </remarks>
        public dynamic CaCert { get; private set; }

        /// <summary>
        /// Copied from the JSON as plain strings, null when the key is absent; only UserAgent is
        /// read again here, in SendCsr.
        /// </summary>
        public string PublicExponent { get; private set; }
        public string UserAgent { get; private set; }
        public string KeyCANickName { get; private set; }
        public string ByodMachineName { get; private set; }

        /// <summary>
        /// 入力JSONを解析し、TLSのバージョンを設定
        /// </summary>
        /// <param name="methodId">メソッド識別子</param>
        /// <param name="inJson">入力情報</param>
        /// <returns>処理結果</returns>
        public Error RetrieveRequestContent(uint methodId, string inJson)
        {
            // The string is re-encoded to UTF-8 because Parse takes bytes; methodId is not read.
            var result = Parse(Encoding.UTF8.GetBytes(inJson));
            if (result == Error.Success && IsHttpsUrl)
            {
                // ServicePointManager.SecurityProtocol is process-wide, so this affects every
                // later connection in the process; it is set only after a successful parse of an
                // https URL.
                ServicePointManager.SecurityProtocol = Tls;
            }
            return result;
        }

        /// <summary>
        /// 入力した情報に空きがないかチェック
        /// </summary>
        /// <param name="jsonObj">入力情報</param>
        /// <param name="cryptoProviderType">Type値</param>
        /// <returns>処理結果</returns>
        private Error CheckData(dynamic jsonObj, int? cryptoProviderType)
        {
            // 鍵タイプのチェック
            if (string.Compare((string)jsonObj.keyType, "RSA", true) != 0)
            {
                // The comparison ignores case, so "rsa" passes; a missing keyType gives null,
                // which never compares equal and is rejected.
                mLog?.Output("Not supported key type.");
                return Error.IncorrectInput;
            }
            // URLのチェック
            if (string.IsNullOrEmpty((string)jsonObj.url))
            {
                mLog?.Output("Incorrect EPS URL.");
                return Error.UrlEmpty;
            }
            // URLのProtocolチェック
            var eps = new Uri((string)jsonObj.url);
            // The TLS value is validated only for https URLs; for http any tls value gets through
            // here.
            if (string.Compare(eps.Scheme, "https", true) == 0)
            {
                // SSL/TLSではTLSの指定を整数してチェック
                // ※ プロトコルバージョンを指定した文字列を列挙型へ変換してのチェックはMono環境で正しく動作
                // 　しない可能性があるため
                if (!Enum.IsDefined(typeof(SecurityProtocolType), (SecurityProtocolType)jsonObj.tls))
                {
                    // IsDefined accepts only exact enum members: 3072 (Tls12) passes, but a
                    // combined value such as 3840 (Tls11 | Tls12) is rejected.
                    return Error.IncorrectTlsValue;
                }
            }
            // 暗号プロバイダのチェック
            if (!(bool)jsonObj.update)
            {
                // The provider is checked only when a new key is made (update false); the name
                // must match a subkey name under this key exactly, including case.
                const string StoreRegKey = @"SOFTWARE\Microsoft\Cryptography\Defaults\Provider";
                if (!Array.Exists<string>(Registry.LocalMachine.OpenSubKey(StoreRegKey).GetSubKeyNames(),
                    p => p == (string)jsonObj.cryptoProvider))
                {
                    return Error.NotFoundCryptoProvider;
                }
                // cryptoProviderType comes from the Type value read in Parse; null means the
                // provider's subkey has no Type value.
                if (cryptoProviderType == null)
                {
                    return Error.NotFoundCryptoProviderInfo;
                }
            }
            return Error.Success;
        }

        /// <summary>
        /// CryptoProviderのType値を取得
        /// </summary>
        /// <param name="providerName">CryptoProvider名</param>
        public int? GetCryptoProviderType(string providerName)
        {
            // Registry.GetValue returns the null default when the value is missing, and returns
            // null when the key itself does not exist.
            return (int?)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography\Defaults\Provider\" + providerName, "Type", null);
        }

        /// <summary>
        /// 省略された入力情報に既定値を設定
        /// </summary>
        public void InitInput(dynamic jsonObj)
        {
            // Defaults are written back into the JObject so that the registry lookup, CheckData
            // and Parse all see them; only keys absent from the input are replaced.
            jsonObj.tls = jsonObj.tls ?? SecurityProtocolType.SystemDefault;
            jsonObj.cryptoProvider = jsonObj.cryptoProvider ?? "Microsoft Enhanced RSA and AES Cryptographic Provider";
            jsonObj.debug = jsonObj.debug ?? false;
        }


        /// <summary>
        /// 入力情報から画面表示の情報を作成
        /// </summary>
        /// <param name="u8Json">入力情報</param>
        /// <returns>処理結果</returns>
        public Error Parse(byte[] u8Json)
        {
            // UTF-8をANSIに変換
            var ansiJson = Encoding.Convert(Encoding.UTF8, Encoding.Default, u8Json);

            // Decoding through Encoding.Default means characters the system code page cannot
            // represent are replaced before JSON parsing.
            dynamic json = JObject.Parse(Encoding.Default.GetString(ansiJson));

            // The order matters: defaults first, so the provider lookup uses the defaulted name,
            // then validation. The lookup runs even for updates, but its result is checked only
            // when update is false.
            InitInput(json);
            var cryptoType = GetCryptoProviderType((string)json.cryptoProvider);
            Error result = CheckData(json, cryptoType);
            if (result != Error.Success)
            {
                // On failure no property is assigned, so values from any earlier Parse call
                // remain.
                return result;
            }

            Update = json.update;
            UseMachineStore = json.useLocalMachineStore;


            //### 証明書ID
            CertId = json["certificate id"] == null ? null : ((string)json["certificate id"]).Replace(" ", "");

            //### SCEPサーバURL
            Url = json.url;
            // Recomputes the same scheme test CheckData made, for use by RetrieveRequestContent.
            IsHttpsUrl = string.Compare(new Uri(Url).Scheme, "https", true) == 0;
            PreferPost = json.usePost;

            //### プロキシサーバ
            LogPath = json.log;

            // The proxy object must be present, because its members are read without a null check;
            // host, user and password are kept even when enable is false.
            Proxy = new ProxyWork((bool)json.proxy.enable,
                (string)json.proxy.host, (string)json.proxy.user, (string)json.proxy.password);

            this.Tls = (SecurityProtocolType)json.tls;
            this.KeySize = json.keySize;
            this.KeyType = json.keyType;
            this.KeyUsage = json.keyUsage;
            // subject must be a flat object whose values convert to strings.
            this.Subject = new Subject(((JObject)json.subject).ToObject<Dictionary<string, string>>());
            this.SubjectAltNameDic = new Dictionary<string, string>();
            // subjectAltName is an array of objects, and every property of every object is added.
            // Dictionary.Add throws if two entries use the same name, e.g. two objects that both
            // carry the same key.
            foreach (var item in json.subjectAltName)
            {
                foreach (var subitem in ((JObject)item).Properties())
                {
                    this.SubjectAltNameDic.Add(subitem.Name, (string)subitem.Value);
                }
            }
            // Built from the dictionary just filled, so both properties describe the same SAN set.
            this.SubjectAlternativeNames = new SubjectAlternativeNames(this.SubjectAltNameDic);

            this.SMimeCapDic = new Dictionary<string, int?>();
            // smcaps is optional; its smcap list is read only when enable is true.
            if (json.smcaps != null)
            {
                if ((bool)json.smcaps.enable && json.smcaps.smcap != null)
                {
                    foreach (var item in json.smcaps.smcap)
                    {
                        var jsmcap = (JObject)item;

                        string oid = null;
                        int? bitcnt = null;

                        foreach (var subitem in jsmcap.Properties())
                        {
                            // A bitCount of zero or below, or a missing one, leaves bitcnt null,
                            // meaning no bit count. For example, {"oid":"x","bitCount":0} becomes
                            // "x" mapped to null.
                            if (subitem.Name == "oid") oid = (string)subitem.Value;
                            else if (subitem.Name == "bitCount" && (int)subitem.Value > 0) bitcnt = (int)subitem.Value;
                        }
                        // Entries without an oid are skipped; a repeated oid makes Add throw.
                        if (oid != null)
                        {
                            this.SMimeCapDic.Add(oid, bitcnt);
                        }
                    }
                }
            }
            this.Challenge = (string)json.challenge;
            // A missing caCert still yields a JValue holding null, not a null reference.
            this.CaCert = new JValue((string)json.caCert);
            this.PublicExponent = (string)json.publicExponent;
            this.UserAgent = (string)json.userAgent;
            this.KeyCANickName = (string)json.keyCANickName;
            this.ByodMachineName = (string)json.byodMachineName;

            // CheckData has already rejected a null cryptoType when update is false, so this cast
            // cannot meet null here.
            if (!this.Update)
            {
                this.CryptoProviderName = (string)json.cryptoProvider;
                this.CryptoProviderType = (int)cryptoType;
            }

            this.CheckServerCert = (bool)json.checkServerCertificate;
            this.Debug = (bool)json.debug;

            return Error.Success;
        }

        /// <summary>
        /// CSRをSCEPサーバへ送信し、発行された証明書をインストールする
        /// </summary>
        /// <param name="outSizeResult">[OUT]outBufferへ出力したサイズ</param>
        /// <param name="outSize">outBufferのメモリサイズ</param>
        /// <param name="outBuffer">出力先</param>
        /// <param name="config">申請する証明書の情報</param>
        /// <returns>処理結果</returns>
        public Error SendCsr(out uint outSizeResult, uint outSize, IntPtr outBuffer, ScepCertConfig config)
        {
            // Zeroed first so that every failure path reports that nothing was written.
            outSizeResult = 0;
            // KeySize, Challenge and the S/MIME capabilities come from the parsed input, but
            // KeyUsage and Subject come from config, not from this object's properties.
            var csr = new CSRSetting
            {
                KeySize = this.KeySize,
                KeyUsage = config.KeyUsage,
                Subject = config.Subject.GetDN(),
                ChallengeKey = this.Challenge,
                SMimeCapability = this.SMimeCapDic,
                SubjectAlternativeName = new List<SubjectAlternativeName>(),
            };
            // Only these three SAN kinds from config reach the CSR; SubjectAltNameDic is not used
            // here, and null or empty values are skipped.
            var sans = new Dictionary<SubjectAlternativeNameKey, string>
            {
                { SubjectAlternativeNameKey.OtherName, config.OtherName },
                { SubjectAlternativeNameKey.Rfc822Name, config.RFC822Name },
                { SubjectAlternativeNameKey.IpAddress, config.IpAddress },
            };
            foreach (var san in sans)
            {
                if (!string.IsNullOrEmpty(san.Value))
                {
                    csr.SubjectAlternativeName.Add(new SubjectAlternativeName { Key = san.Key, Value = san.Value });
                }
            }
            // The CA certificate falls back to CaCertWork.DownloadedCaCert when config supplies
            // none; the Proxy struct converts to a tuple, or to null if disabled.
            var action = new ScepClientCertAction(config.Url, PreferPost, config.caCert ?? CaCertWork.DownloadedCaCert)
            {
                Rsa = config.Rsa,
                Proxy = Proxy,
                UserAgent = UserAgent,
                ServerCertificateValidationCallback = config.ServerCertificateValidationCallback,
                Log = mLog,
                CSR = csr,
            };
            // The connection logs through a new Log instance rather than mLog.
            var connection = new Connection(new Log());
            var response = connection.DoFormAction(action);
            if (response == null)
            {
                // A null response is mapped to an error by CaCertWork.GetConnectionError, with
                // PublicCertScepFailed passed as the default.
                return CaCertWork.GetConnectionError(connection, Error.PublicCertScepFailed);
            }

            var certWork = new CertificateWork { Log = new Log() };
            // The response body is expected to be Base64; the decoded certificate is paired with
            // config.Rsa.
            var thumbprint = certWork.ImportX509Cert(Convert.FromBase64String(response.Body), config.Rsa, CertificateStore.SelfSignedCertificateKeyPair.Private);
            // Installation is attempted only if the import returned a thumbprint; UseMachineStore
            // picks the computer or user store.
            if (thumbprint == null || !certWork.InstallCert(UseMachineStore))
            {
                return Error.ImportCertFailed;
            }
            var output = OutputWork.MakeResult(thumbprint);
            // Output is cut to the caller's buffer. For example, a 120-byte result with outSize 64
            // copies 64 bytes and reports 64.
            outSizeResult = Math.Min((uint)output.Length, outSize);
            Marshal.Copy(output, 0, outBuffer, (int)outSizeResult);
            return Error.Success;
        }

        /// <summary>
        /// プロキシ情報
        /// </summary>
        public struct ProxyWork
        {
            /// <summary>
            /// プロキシを使用
            /// </summary>
            public bool Enabled { get; }
            /// <summary>
            /// プロキシサーバ
            /// </summary>
            public string Host { get; }
            /// <summary>
            /// プロキシサーバ実行ユーザ
            /// </summary>
            public string User { get; }
            /// <summary>
            /// プロキシサーバのパスワード
            /// </summary>
            public string Pwd { get; }

            public ProxyWork(bool enabled, string host, string user, string pwd)
            {
                this.Enabled = enabled;
                this.Host = host;
                this.User = user;
                this.Pwd = pwd;
            }

            /// <summary>
            /// SCEPアクションのプロキシ(使用しない場合、null)
            /// </summary>
            public static implicit operator Tuple<string, string, string>(ProxyWork proxy)
            {
                // When disabled, the conversion yields null, so the SCEP action receives no proxy
                // even if Host, User and Pwd are set.
                return proxy.Enabled ? Tuple.Create(proxy.Host, proxy.User, proxy.Pwd) : null;
            }
        }
    }
}
