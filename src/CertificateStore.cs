/*
 * Creates one self-signed RSA certificate and its key pair per process, exposes them through
 * static properties, and keeps a settable slot for the key pair of the latest request. The static
 * constructor runs before the first access to any member, so the certificate and key pair exist by
 * the time either is read.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace keymanagerScep
{
  internal class CertificateStore
  {
    static CertificateStore()
    {
      GenerateSelfSignedCertificate();
    }
    private static void GenerateSelfSignedCertificate()
    {
      var crsaProvider = new RSACryptoServiceProvider(2048);
      var certificateGenerator = new X509V3CertificateGenerator();
      var serialNumber = BigInteger.One;
      SelfSignedCertificateKeyPair = DotNetUtilities.GetKeyPair(crsaProvider);
      certificateGenerator.SetSerialNumber(serialNumber);
      certificateGenerator.SetIssuerDN(new X509Name("CN=keymanagerScep"));
      certificateGenerator.SetSubjectDN(new X509Name("CN=keymanagerScep"));
      // Validity spans ten years either side of the local creation time, so small clock
      // differences between machines do not place it outside its validity window.
      certificateGenerator.SetNotBefore(DateTime.Now.AddYears(-10));
      certificateGenerator.SetNotAfter(DateTime.Now.AddYears(10));

      certificateGenerator.SetPublicKey(SelfSignedCertificateKeyPair.Public);

      var signatureFactory = new Asn1SignatureFactory(
        PkcsObjectIdentifiers.Sha256WithRsaEncryption.Id,
        SelfSignedCertificateKeyPair.Private);

      SelfSignedCertificate = certificateGenerator.Generate(signatureFactory);
    }
    public static X509Certificate SelfSignedCertificate { get; private set; }
    public static AsymmetricCipherKeyPair SelfSignedCertificateKeyPair { get; private set; }
    public static AsymmetricCipherKeyPair LatestCSRKeyPair { get; set; }
  }
}
