/*
 * Builds the JSON reply that holds an enrolled certificate ID and returns it as UTF-8 bytes.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;

namespace keymanagerScep
{
    static class OutputWork
    {
        /// <summary>
        /// JSON標準に準拠したUTF8のデータを返却する
        /// </summary>
        /// <param name="certId">証明書ID</param>
        /// <returns> UTF8のデータ</returns>
        public static byte[] MakeResult(string certId)
        {
            var listCertId = new List<string>();
            // Splits the ID into two-character groups, so "0A1B2C" becomes "0A 1B 2C". An odd
            // length makes the last Substring throw.
            for (int i = 0; i < certId.Length; i += 2)
            {
                listCertId.Add(certId.Substring(i, 2));
            }
            var json = new JObject();
            json.Add("certificate id", string.Join(" ", listCertId));
            // Compact single-line output, for example {"certificate id":"0A 1B 2C"}.
            var src = json.ToString(Newtonsoft.Json.Formatting.None);

            return System.Text.Encoding.Convert(Encoding.Default, Encoding.UTF8, Encoding.Default.GetBytes(src));
        }
    }
}
