/*
 * Unwraps a signed-and-enveloped certificate response with a given private key and picks the first
 * certificate marked for client authentication. It pairs that certificate with the request's RSA
 * key, and can then add it to a Windows certificate store or look up a stored one by thumbprint.
 * ImportX509Cert must succeed before InstallCert, which works from the certificate it stored and
 * otherwise returns false. Failures are logged when a log is set, and are reported as null or
 * false rather than thrown.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Cms;

namespace keymanagerScep
{
  // 利用中のユーティティリティやプロバイダは以下を参照。
  // https://stackoverflow.com/questions/29316515/details-of-cms-envelopeddata-decode-support-in-net
  internal class CertificateWork
  {
    private ILog mLog;
    /// <summary>
    /// Write-only, and when no log is set every logging call in this class is skipped.
    /// </summary>
    public Log Log { set => mLog = value; }
    public X509Certificate2 X509Cert { get; private set; }
    public string ImportX509Cert(byte[] certData, RSACryptoServiceProvider privateKey, AsymmetricKeyParameter privateKeySelfCert)
    {
      try
      {
        // The outer layer is CMS signed data, and its content is in turn read as CMS enveloped
        // data.
        var signedData = new CmsSignedDataParser(certData);
        var envelopedData = signedData.GetSignedContent();
        var envelopedDataParser = new CmsEnvelopedDataParser(envelopedData.ContentStream);

        var certCollection = new X509Certificate2Collection();

        var recipients = envelopedDataParser.GetRecipientInfos().GetRecipients();

        foreach (RecipientInformation recipient in recipients)
        {
          // Every recipient is decrypted with the same key, and all decrypted contents go into one
          // collection.
          var recData = recipient.GetContent(privateKeySelfCert);
          certCollection.Import(recData);
        }

        foreach (var cert in certCollection)
        {
          mLog?.Output($"Certificate subject: {cert.Subject}");
          foreach (var ext in cert.Extensions)
          {
            if (ext.Oid.Value == X509Extensions.ExtendedKeyUsage.Id)
            {
              var extKey = (X509EnhancedKeyUsageExtension)ext;
              foreach (var ekuOid in extKey.EnhancedKeyUsages)
              {
                if (ekuOid.Value == KeyPurposeID.IdKPClientAuth.Id)
                {
                  // The first certificate carrying the client-authentication extended key usage
                  // wins. Its private key is set to the passed RSA key, and its thumbprint becomes
                  // the id that FindCert later searches by.
                  this.X509Cert = cert;
                  this.X509Cert.PrivateKey = privateKey;
                  return this.X509Cert.Thumbprint;   // 2018.08.06: Thunprintを返すように変更
                }
              }
            }
          }
        }
      }
      catch (System.Exception ex)
      {
        mLog?.Output($"Failed to import client certificate from data.({ex.Message})");
      }
      // Reached on any exception, or when no imported certificate carries client authentication.
      return null;
    }
    public bool InstallCert(bool useMachineStore)
    {
      if (X509Cert == null)
      {
        return false;
      }

      X509Store store = new X509Store(StoreName.My, useMachineStore ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);

      try
      {
        store.Open(OpenFlags.ReadWrite);

        store.Add(X509Cert);

        if (mLog != null)
        {
          mLog.Output("Cert ID (Thumbprint)");
          mLog.Output(X509Cert.Thumbprint);
        }
      }
      catch (System.Exception ex)
      {
        mLog?.Output($"Failed to install client certificate.({ex.Message})");
        return false;
      }
      finally
      {
        store.Close();
      }
      return true;
    }
    public RSACryptoServiceProvider FindCert(bool useMachineStore, object certId)
    {
      X509Store store = new X509Store(StoreName.My, useMachineStore ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
      try
      {
        store.Open(OpenFlags.ReadOnly);

        // Matches by thumbprint without requiring a valid chain. With several matches the first is
        // used, and a key that is not an RSA CSP makes the cast throw, which is logged and yields
        // null.
        var certs = store.Certificates.Find(X509FindType.FindByThumbprint, certId, false);
        if (certs.Count > 0)
        {
          if (mLog != null)
          {
            mLog.Output("Found Cert ID (Thumbprint)");    // 2018.08.06: Thumbprintに変更
            mLog.Output(certs[0].Thumbprint);
          }
          return (RSACryptoServiceProvider)certs[0].PrivateKey;
        }
      }
      catch (System.Exception ex)
      {
        mLog?.Output($"Failed to install client certificate.({ex.Message})");
      }
      finally
      {
        store.Close();
      }
      return null;
    }
  }
}
