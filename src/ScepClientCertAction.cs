/*
 * Builds the SCEP PKIOperation request that enrolls a client certificate. GetParameters calls
 * CreateMessage, which turns the public half of Rsa and the CSR settings into a PKCS#10 request
 * signed through RsaSignatureFactory. CreateMessage then encrypts that request with Triple-DES in
 * CMS enveloped data addressed to the CA certificate. Sign wraps the result in CMS signed data
 * under the self-signed certificate from CertificateStore, adding message type, transaction ID and
 * sender nonce attributes. The output is base64-encoded into the message parameter. Rsa, CSR and
 * CaCert must be set before GetParameters runs, and each call yields fresh random values.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Smime;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web.Security;

namespace keymanagerScep
{
    class ScepClientCertAction : IScepAction
    {
        public string UserAgent { get; set; }
        public string Url { get; set; }
        public RSACryptoServiceProvider Rsa { get; set; }
        /// <summary>
        /// Base64 text of the CA certificate given at construction. CreateMessage parses it only
        /// when CaCertX509 is null.
        /// </summary>
        private string CaCert { get; set; }
        private X509Certificate CaCertX509 { get; set; }

        private ILog mLog;
        public ILog Log
        {
            set { mLog = value; }
        }
        public CSRSetting CSR { get; set; }
        public Tuple<string, string, string> Proxy { get; set; }
        public RemoteCertificateValidationCallback ServerCertificateValidationCallback { get; set; }
        private readonly bool mUsePost;

        /// <summary>
        /// caCert is stored as base64 text and is not parsed until CreateMessage, so a malformed
        /// value only surfaces when the message is built.
        /// </summary>
        public ScepClientCertAction(string url, bool post, string caCert)
        {
            CaCert = caCert;
            Url = url;
            mUsePost = post;
        }

        public bool UsePost()
        {
            return mUsePost;
        }

        /// <summary>
        /// Wraps data in CMS signed data with SCEP attributes. The method is virtual so that a
        /// subclass can supply another signer.
        /// </summary>
        protected virtual byte[] Sign(byte[] data)
        {
            var keyPair = CertificateStore.SelfSignedCertificateKeyPair;
            var selfSignedCertificate = CertificateStore.SelfSignedCertificate;
            var sha1 = new SHA1Managed();
            // The transaction ID is the SHA-1 of a random 32-character password, written by
            // BitConverter as hyphen-separated hex. The 20 bytes give 40 hex digits plus 19
            // hyphens, 59 characters such as "3A-F0-...".
            var transactionId = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(Membership.GeneratePassword(32, 0))));
            // The sender nonce is 16 random bytes, new on every call.
            var senderNonce = new byte[16];
            RandomNumberGenerator.Create().GetBytes(senderNonce);

            // Each of the three signed attributes is a single-value set under its fixed OID. The
            // message type and transaction ID are printable strings, and the nonce is an octet
            // string.
            var messageTypeAttr = new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier("2.16.840.1.113733.1.9.2"), new DerSet(new DerPrintableString("19")));
            var transactionIdAttr = new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier("2.16.840.1.113733.1.9.7"), new DerSet(new DerPrintableString(transactionId)));
            var senderNonceAttr = new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier("2.16.840.1.113733.1.9.5"), new DerSet(new DerOctetString(senderNonce)));
            var attrTable = new Org.BouncyCastle.Asn1.Cms.AttributeTable(new Asn1EncodableVector(messageTypeAttr, transactionIdAttr, senderNonceAttr));

            var generator = new CmsSignedDataGenerator();
            // The private key from CertificateStore signs with a SHA-1 digest. attrTable becomes
            // the signed attributes, and no unsigned attributes are added.
            generator.AddSigner(keyPair.Private, selfSignedCertificate, CmsSignedDataGenerator.DigestSha1, attrTable, null);

            // Embeds the self-signed certificate in the output so the receiver has the public key
            // that checks the signature.
            var store = X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { selfSignedCertificate }));
            generator.AddCertificates(store);
            // Passing true encapsulates data inside the signed structure rather than producing a
            // detached signature.
            var signed = generator.Generate(new CmsProcessableByteArray(data), true);

            return signed.GetEncoded();

        }

        /// <summary>
        /// Collects the CSR attributes, with the extension request first and the challenge password
        /// second. Returns null when neither applies, so the request then carries no attribute set.
        /// </summary>
        private Asn1Set GenerateAttrs(CSRSetting setting)
        {
            var attrs = new List<AttributePkcs>();
            var extension = GetExtension(setting);
            if (extension != null)
            {
                attrs.Add(extension);
            }

            // A null or empty ChallengeKey adds no password attribute.
            if (!string.IsNullOrEmpty(setting.ChallengeKey))
            {
                var challengeKeyAttribute = GetChallengeKeyAttribute(setting.ChallengeKey);
                attrs.Add(challengeKeyAttribute);
            }
            if (attrs.Count == 0)
            {
                return null;
            }
            return new DerSet(attrs.ToArray());
        }

        /// <summary>
        /// Gathers the requested extensions in two parallel lists, OIDs and values, in the order
        /// SAN, key usage, S/MIME capabilities. It packs them into one extension-request attribute,
        /// or returns null if none are requested.
        /// </summary>
        private AttributePkcs GetExtension(CSRSetting setting)
        {
            IList extOid = new ArrayList();
            IList extValue = new ArrayList();
            var genNameLst = new List<Asn1Encodable>();
            // SubjectAlternativeNameKey values double as GeneralName tag numbers through the int
            // cast, so Rfc822Name and IpAddress use the string constructor directly.
            foreach (var san in setting.SubjectAlternativeName)
            {
                if (san.Key != SubjectAlternativeNameKey.OtherName)
                {
                    var genName = new GeneralName((int)san.Key, san.Value);
                    genNameLst.Add(genName);
                }
                else
                {
                    // An other name needs a structure rather than a string: a sequence of the
                    // fixed type OID and the value as a UTF-8 string under explicit tag 0.
                    var otherName = new DerSequence(
                        new DerObjectIdentifier("1.3.6.1.4.1.311.20.2.3"),
                        new DerTaggedObject(0, new DerUtf8String(san.Value))
                        );
                    var genName = new GeneralName((int)san.Key, otherName);
                    genNameLst.Add(genName);
                }
            }
            // The SAN extension is added only when at least one name exists, and it is marked
            // non-critical.
            if (genNameLst.Count > 0)
            {
                var generalNames = new DerSequence(genNameLst.ToArray());
                extOid.Add(X509Extensions.SubjectAlternativeName);
                extValue.Add(new X509Extension(false, new DerOctetString(generalNames.GetDerEncoded())));
            }

            // Copies only the nine known usage bits from setting.KeyUsage into the encoded value,
            // and any other set bit is dropped. For example, DigitalSignature plus KeyEncipherment
            // (128 + 32) gives 160. This extension is marked critical.
            if (setting.KeyUsage != 0)
            {
                var usage = 0;
                usage |= ((setting.KeyUsage & KeyUsage.DigitalSignature) > 0) ? KeyUsage.DigitalSignature : 0;
                usage |= ((setting.KeyUsage & KeyUsage.NonRepudiation) > 0) ? KeyUsage.NonRepudiation : 0;
                usage |= ((setting.KeyUsage & KeyUsage.KeyEncipherment) > 0) ? KeyUsage.KeyEncipherment : 0;
                usage |= ((setting.KeyUsage & KeyUsage.DataEncipherment) > 0) ? KeyUsage.DataEncipherment : 0;
                usage |= ((setting.KeyUsage & KeyUsage.KeyAgreement) > 0) ? KeyUsage.KeyAgreement : 0;
                usage |= ((setting.KeyUsage & KeyUsage.KeyCertSign) > 0) ? KeyUsage.KeyCertSign : 0;
                usage |= ((setting.KeyUsage & KeyUsage.CrlSign) > 0) ? KeyUsage.CrlSign : 0;
                usage |= ((setting.KeyUsage & KeyUsage.EncipherOnly) > 0) ? KeyUsage.EncipherOnly : 0;
                usage |= ((setting.KeyUsage & KeyUsage.DecipherOnly) > 0) ? KeyUsage.DecipherOnly : 0;
                extOid.Add(X509Extensions.KeyUsage);
                extValue.Add(new X509Extension(true, new DerOctetString(new Org.BouncyCastle.Asn1.X509.KeyUsage(usage))));
            }

            // Each capability OID gets its integer parameter when one is given, and none
            // otherwise. The vector is added as a non-critical extension under the S/MIME
            // capabilities OID.
            if (setting.SMimeCapability.Count > 0)
            {
                var capability = new SmimeCapabilityVector();
                foreach (var cap in setting.SMimeCapability)
                {
                    if (cap.Value.HasValue)
                    {
                        capability.AddCapability(new DerObjectIdentifier(cap.Key), cap.Value.Value);
                    }
                    else
                    {
                        capability.AddCapability(new DerObjectIdentifier(cap.Key));
                    }
                }
                extOid.Add(PkcsObjectIdentifiers.Pkcs9AtSmimeCapabilities);
                extValue.Add(new X509Extension(false, new DerOctetString(new DerSequence(capability.ToAsn1EncodableVector()))));
            }

            if (extOid.Count == 0)
            {
                return null;
            }
            else
            {
                // X509Extensions pairs extOid[i] with extValue[i], so both lists must stay
                // aligned.
                return new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(new X509Extensions(extOid, extValue)));
            }
        }

        private AttributePkcs GetChallengeKeyAttribute(string challengeKey)
        {
            return new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtChallengePassword, new DerSet(new DerPrintableString(challengeKey)));
        }

        /// <summary>
        /// Builds a standalone S/MIME capabilities attribute from pairs of OID and optional
        /// parameter, using the same per-entry rule as GetExtension.
        /// </summary>
        private AttributePkcs GetSmimeCapAttribute(Dictionary<string, int?> dicCapability)
        {
            var capability = new SmimeCapabilityVector();
            foreach (var cap in dicCapability)
            {
                if (cap.Value.HasValue)
                {
                    capability.AddCapability(new DerObjectIdentifier(cap.Key), cap.Value.Value);
                }
                else
                {
                    capability.AddCapability(new DerObjectIdentifier(cap.Key));
                }
            }
            var attr = new SmimeCapabilitiesAttribute(capability);
            return new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtSmimeCapabilities, attr.AttrValues);
        }


        public byte[] CreateMessage()
        {
            // Only the public parameters are exported, which also works for the non-exportable
            // keys that KeyInfoWork creates.
            var parameter = Rsa.ExportParameters(false);

            // BigInteger(1, bytes) reads the big-endian modulus and exponent as positive values,
            // so a set top bit is not taken as a sign.
            var bcParameter = new RsaKeyParameters(false, new BigInteger(1, parameter.Modulus), new BigInteger(1, parameter.Exponent));
            // CSR.Subject is parsed as a distinguished-name string such as "C=JP, O=Example,
            // CN=host". The request is signed with Rsa and carries the attributes from
            // GenerateAttrs, which may be none.
            var csr = new Pkcs10CertificationRequest(new RsaSignatureFactory(Rsa), new X509Name(CSR.Subject), bcParameter, GenerateAttrs(CSR));

            var binCsr = csr.GetDerEncoded();
            var envelopedGen = new CmsEnvelopedDataGenerator();
            var csrContent = new CmsProcessableByteArray(binCsr);
            // Uses CaCertX509 when it is set. Otherwise it decodes the base64 CaCert and takes the
            // first certificate, and First throws if there is none.
            var cert = CaCertX509 ?? (new X509CertificateParser()).ReadCertificates(System.Convert.FromBase64String(CaCert)).Cast<X509Certificate>().First();
            // The CA certificate's public key wraps the content key, so only the holder of the CA
            // private key can read the CSR.
            envelopedGen.AddKeyTransRecipient(cert);
            // The DER-encoded CSR is encrypted with Triple-DES in CBC mode before it is signed.
            var envelopedData = envelopedGen.Generate(csrContent, CmsEnvelopedGenerator.DesEde3Cbc);
            return Sign(envelopedData.GetEncoded());
        }

        public Dictionary<string, string> GetParameters()
        {
            // Builds a fresh message on every call, so two calls produce different transaction
            // IDs, nonces and content keys.
            var message = System.Convert.ToBase64String(CreateMessage());
            return new Dictionary<string, string>
            {
                {"operation", "PKIOperation"},
                {"message", message}
            };
        }

        public string GetUrl()
        {
            return Url;
        }

        public string GetUserAgent()
        {
            return UserAgent;
        }

        public bool GetProxy(out string host, out string user, out string password)
        {
            // With no proxy, every out value is null and false is returned. Otherwise Item1 to
            // Item3 map to host, user and password.
            if (Proxy == null)
            {
                host = null;
                user = null;
                password = null;
                return false;
            }
            host = Proxy.Item1;
            user = Proxy.Item2;
            password = Proxy.Item3;
            return true;
        }
    }
}
