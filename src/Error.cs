/*
 * Result codes for the exported entry point, which casts them to uint for native callers. Success
 * is 0 and every failure has its own nonzero value, such as 17 for a rejected server certificate.
 */
namespace keymanagerScep
{
    /// <summary>
    /// 処理結果
    /// </summary>
    enum Error
    {
        Success = 0,
        Unknown = 1,
        LogInitFailed = 2,
        OutBufferSizeNull = 3,
        OutBufferNull = 4,
        UrlEmpty = 5,
        NotFoundKeyInfo = 6,
        CreateKeyInfoFailed = 7,
        IncorrectInput = 8,
        ImportCertFailed = 9,
        DownloadCaCertScepFailed = 10,
        PublicCertScepFailed = 11,
        NotFoundPrivateKey = 12,
        IncorrectKeySize = 13,
        IncorrectTlsValue = 14,
        NotFoundCryptoProvider = 15,
        NotFoundCryptoProviderInfo = 16,
        ServerCertValidationCheckError = 17,
        ProxyAuthenticationRequiredError = 18,
        SecureChannelError = 19,
    }
}
