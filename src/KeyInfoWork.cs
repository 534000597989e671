/*
 * Provides the RSA key for enrollment. It either finds an existing key through CertificateWork by
 * certificate ID and checks its bit size, or generates a new key in a freshly named CSP container.
 */
using System;
using System.Security.Cryptography;

namespace keymanagerScep
{
    class KeyInfoWork
    {
        /// <summary>
        /// 鍵情報を検索する。
        /// </summary>
        /// <param name="certId">指定の場合はこの鍵IDを検索する。</param>
        /// <param name="keySize">鍵サイズ</param>
        /// <param name="useMachineStore">ローカルマシンストア使用</param>
        /// <param name="result">[OUT]鍵</param>
        /// <returns>処理結果</returns>
        public static Error SearchKeyInfo(string certId, uint keySize, bool useMachineStore, out RSACryptoServiceProvider result)
        {
            // Cleared first so that every error return leaves the out value null.
            result = null;

            // 鍵検索
            var cert = new CertificateWork().FindCert(useMachineStore, certId);

            // 鍵が見つからないならエラー
            if (cert == null)
            {
                return Error.NotFoundPrivateKey;
            }
            // 鍵サイズが違うならエラー
            if (keySize != cert.KeySize)
            {
                // The size is compared in bits. For example, asking for 2048 when the found key is
                // 1024 returns IncorrectKeySize, and result stays null.
                return Error.IncorrectKeySize;
            }
            result = cert;
            return Error.Success;
        }

        /// <summary>
        /// 鍵情報を生成する。
        /// </summary>
        /// <param name="keySize">鍵サイズ</param>
        /// <param name="providerName">暗号プロバイダ名</param>
        /// <param name="providerType">暗号プロバイダの種類</param>
        /// <param name="useMachineStore">ローカルマシンストア使用</param>
        /// <returns>鍵</returns>
        public static RSACryptoServiceProvider CreateKeyInfo(uint keySize, string providerName, int providerType, bool useMachineStore)
        {
            // The private key cannot be exported from the provider. Machine-store mode adds the
            // machine key set flag to this.
            CspProviderFlags flags = CspProviderFlags.UseNonExportableKey;
            if (useMachineStore)
            {
                flags = flags | CspProviderFlags.UseMachineKeyStore;
            }
            // A new GUID as the container name gives each call its own container, so an existing
            // key is never reused or replaced.
            var cp = new CspParameters(providerType, providerName) { KeyContainerName = Guid.NewGuid().ToString(), Flags = flags };
            return new RSACryptoServiceProvider((int)keySize, cp);
        }
    }
}
