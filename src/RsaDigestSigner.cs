/*
 * Lets a key held in RSACryptoServiceProvider sign through BouncyCastle's signature-factory
 * interface. The factory wraps a signer that gathers the data and signs it with SHA-1 RSA in one
 * call, and it reports the matching SHA-1-with-RSA algorithm identifier.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Pkcs;

namespace keymanagerScep
{

  internal class RsaDigestSigner : ISigner
  {
    private readonly RSACryptoServiceProvider mRsa;
    private byte[] mInput;

    public RsaDigestSigner(RSACryptoServiceProvider rsa)
    {
      mRsa = rsa;
    }

    /// <summary>
    /// The parameters are ignored because the key is fixed by the constructor.
    /// </summary>
    public void Init(bool forSigning, ICipherParameters parameters)
    {
      Reset();
    }

    public void Update(byte input)
    {
      throw new NotSupportedException();
    }

    public void BlockUpdate(byte[] input, int inOff, int length)
    {
      // Stores a copy of just the given range, and GenerateSignature hashes and signs exactly
      // these bytes.
      mInput = input.Skip(inOff).Take(length).ToArray();
    }

    public byte[] GenerateSignature()
    {
      return mRsa.SignData(mInput, "SHA1");
    }

    public bool VerifySignature(byte[] signature)
    {
      throw new NotSupportedException();
    }

    public void Reset()
    {
    }

    public string AlgorithmName { get { return "SHA-1withRSA"; } }
  }

  public class RsaSignatureFactory : ISignatureFactory
  {
    private readonly RSACryptoServiceProvider mRsa;

    public RsaSignatureFactory(RSACryptoServiceProvider rsa)
    {
      mRsa = rsa;
    }

    public IStreamCalculator CreateCalculator()
    {
      var signer = new RsaDigestSigner(mRsa);
      signer.Init(true, null);
      return new DefaultSignatureCalculator(signer);
    }

    public object AlgorithmDetails
    {
      get
      {
        return new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha1WithRsaEncryption);
      }
    }
  }
}
