/*
 * Holds the enrollment inputs. Subject and SubjectAlternativeNames read their parts from a
 * dictionary with case-insensitive keys and store "" for absent ones, and Subject can also render
 * its parts as a distinguished-name string. ScepCertConfig bundles the subject, key, SANs, URL, CA
 * data and TLS callback that SkmScep fills before sending the request. SubjectAlternativeNameKey
 * numbers the SAN kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;

namespace keymanagerScep
{
    class Subject
    {
        public string CN
        {
            get; set;
        }
        public string OU
        {
            get; set;
        }
        public string O
        {
            get; set;
        }
        public string ST
        {
            get; set;
        }
        public string L
        {
            get; set;
        }
        public string C
        {
            get; set;
        }

        /// <summary>
        /// Joins the non-empty parts with ", " in the fixed order C, ST, L, O, OU, CN. For example,
        /// C="JP", O="Ex", CN="pc1" gives "C=JP, O=Ex, CN=pc1", and all-empty parts give "".
        /// </summary>
        public string GetDN()
        {
            var parts = new List<string>();
            if(!string.IsNullOrEmpty(this.C))
                parts.Add("C=" + C);
            if (!string.IsNullOrEmpty(this.ST))
                parts.Add("ST=" + ST);
            if (!string.IsNullOrEmpty(this.L))
                parts.Add("L=" + L);
            if (!string.IsNullOrEmpty(this.O))
                parts.Add("O=" + O);
            if (!string.IsNullOrEmpty(this.OU))
                parts.Add("OU=" + OU);
            if (!string.IsNullOrEmpty(this.CN))
                parts.Add("CN=" + CN);

            return string.Join(", ", parts);
        }

        public Subject(Dictionary<string, string> subject)
        {
            // Copying with OrdinalIgnoreCase lets "cn" or "Cn" match "CN". A source with two keys
            // that differ only in case makes this copy throw, and so does a null source.
            var insensitive = new Dictionary<string, string>(subject, StringComparer.OrdinalIgnoreCase);
            this.CN = insensitive.ContainsKey("CN") ? insensitive["CN"] : "";
            this.OU = insensitive.ContainsKey("OU") ? insensitive["OU"] : "";
            this.O = insensitive.ContainsKey("O") ? insensitive["O"] : "";
            this.ST = insensitive.ContainsKey("ST") ? insensitive["ST"] : "";
            this.L = insensitive.ContainsKey("L") ? insensitive["L"] : "";
            this.C = insensitive.ContainsKey("C") ? insensitive["C"] : "";
        }
    }

    class SubjectAlternativeNames
    {
        public string IpAddress
        {
            get; set;
        }
        public string OtherName
        {
            get; set;
        }
        public string Rfc822Name
        {
            get; set;
        }

        public SubjectAlternativeNames(Dictionary<string, string> subjectAltName)
        {
            // Uses the same case-insensitive copy, and missing kinds become "" rather than null.
            var insensitive = new Dictionary<string, string>(subjectAltName, StringComparer.OrdinalIgnoreCase);
            this.IpAddress = insensitive.ContainsKey("IpAddress") ? insensitive["IpAddress"] : "";
            this.OtherName = insensitive.ContainsKey("OtherName") ? insensitive["OtherName"] : "";
            this.Rfc822Name = insensitive.ContainsKey("Rfc822Name") ? insensitive["Rfc822Name"] : "";
        }
    }

    /// <summary>
    /// SCEPで申請する証明書の情報
    /// </summary>
    class ScepCertConfig
    {
        public Subject Subject
        {
            get; set;
        }
        public RSACryptoServiceProvider Rsa
        {
            get; set;
        }
        public uint KeyUsage
        {
            get; set;
        }
        public string IpAddress
        {
            get; set;
        }
        public string RFC822Name
        {
            get; set;
        }
        public string OtherName
        {
            get; set;
        }
        public string Url
        {
            get; set;
        }
        public string ByodMachineName
        {
            get; set;
        }
        public string KeyCANickName
        {
            get; set;
        }
        /// <summary>
        /// Base64 CA certificate taken from the input. Null makes SkmScep download and verify a CA
        /// certificate instead of checking this one.
        /// </summary>
        public string caCert
        {
            get; set;
        }
        public RemoteCertificateValidationCallback ServerCertificateValidationCallback
        {
            get; set;
        }
    }

    /// <summary>
    /// SANのKey
    /// </summary>
    enum SubjectAlternativeNameKey
    {
        /// <summary>
        /// The values match the GeneralName tag numbers used when a key is cast to int for a SAN
        /// entry: 0 for other name, 1 for e-mail and 7 for IP address.
        /// </summary>
        OtherName = 0,
        Rfc822Name = 1,
        IpAddress = 7,
    }
}
