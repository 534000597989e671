/*
 * Calls the private KeyManagerProcess through reflection, as a native host would, with a JSON
 * request aimed at the fixture's SCEP server and client certificate. Tests then check the returned
 * error codes and the server's issued-certificate index. The theories cover enrollment with a
 * downloaded, a matching or a different CA certificate, input validation errors and connection
 * errors. The facts cover FreeBuffer and reading a result thumbprint back in as input.
 */
using System;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace keymanagerScep.Tests
{
    /// <summary>
    /// ネイティブのホストと同じようにKeyManagerProcessを呼ぶテスト
    /// </summary>
    public class SkmScepTests : IClassFixture<ScepServerFixture>
    {
        private readonly ScepServerFixture server;

        public SkmScepTests(ScepServerFixture server)
        {
            this.server = server;
        }

        private JObject Request(string cn)
        {
            // A valid baseline request that tests patch or merge over; the cn is also the email's
            // local part so the index search can find both.
            return JObject.Parse(@"{
                'certificate id': '" + server.Thumbprint + @"',
                'update': true,
                'useLocalMachineStore': false,
                'url': 'http://127.0.0.1:" + server.ScepPort + @"/scep',
                'usePost': false,
                'proxy': { 'enable': false },
                'keyType': 'RSA',
                'keySize': 1024,
                'keyUsage': 160,
                'subject': { 'cn': '" + cn + @"', 'O': 'Example' },
                'subjectAltName': [ { 'Rfc822Name': '" + cn + @"@example.com' } ],
                'checkServerCertificate': false
            }");
        }

        private static uint KeyManagerProcess(JObject request, out string output, uint outSize = 1024, bool nullBuffer = false)
        {
            var method = typeof(SkmScep).GetMethod("KeyManagerProcess", BindingFlags.NonPublic | BindingFlags.Static);
            // The buffer is always 1024 bytes; outSize only changes the size that is reported to
            // the method.
            var outBuffer = nullBuffer ? IntPtr.Zero : Marshal.AllocHGlobal(1024);
            // The arguments are version, JSON, size, buffer and written length; reflection copies
            // the out value back into the last element.
            var parameters = new object[] { 1u, request.ToString(), outSize, outBuffer, 0u };
            var result = (uint)method.Invoke(null, parameters);
            // Copies exactly the number of bytes the method reported as written.
            var bytes = new byte[(uint)parameters[4]];
            // With a null buffer nothing is copied or freed, so output is zero bytes of the
            // reported length.
            if (!nullBuffer)
            {
                Marshal.Copy(outBuffer, bytes, 0, bytes.Length);
                SkmScep.FreeBuffer(outBuffer);
            }
            output = Encoding.UTF8.GetString(bytes);
            return result;
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData("depot", true)]
        [InlineData("init", false)]
        public void EnrollsByScep(string caCert, bool issued)
        {
            // Each case gets its own cn, so one case's certificate cannot satisfy another's index
            // check.
            var cn = "Client " + (caCert ?? "downloaded");
            var request = Request(cn);
            if (caCert != null)
            {
                request["caCert"] = server.CaCert(caCert);
            }
            var result = KeyManagerProcess(request, out _);

            // Monoは発行された証明書(PKCS#7)を読めないため、サーバが発行したものを確かめる
            Assert.Equal(issued, server.Issued().Contains("/O=Example/CN=" + cn + "/emailAddress=" + cn + "@example.com"));
            // The code is only asserted when nothing was issued: a request carrying the init CA is
            // expected to end in ImportCertFailed.
            if (!issued)
            {
                Assert.Equal((uint)Error.ImportCertFailed, result);
            }
        }

        [Fact]
        public void FreeBufferFreesAndTakesZero()
        {
            SkmScep.FreeBuffer(Marshal.AllocHGlobal(16));
            // A zero pointer must be accepted without throwing.
            SkmScep.FreeBuffer(IntPtr.Zero);
        }

        [Fact]
        public void ResultIsReadBackAsThumbprint()
        {
            // MakeResult separates byte pairs with spaces, and reading it back removes them again:
            // "0A1B2C3D" becomes "0A 1B 2C 3D", then "0A1B2C3D".
            var output = JObject.Parse(Encoding.UTF8.GetString(OutputWork.MakeResult("0A1B2C3D")));
            Assert.Equal("0A 1B 2C 3D", (string)output["certificate id"]);

            var request = Request("Read Back");
            // Merge replaces the request's certificate id with the one from the output.
            request.Merge(output);
            var input = new InputWork();
            Assert.Equal(Error.Success, input.RetrieveRequestContent(1, request.ToString()));
            Assert.Equal("0A1B2C3D", input.CertId);
        }

        /// <summary>
        /// Each patch breaks one input, and the first two cases break the output buffer or its size
        /// instead.
        /// </summary>
        [Theory]
        [InlineData((uint)Error.OutBufferNull, "{}", 1024, true)]
        [InlineData((uint)Error.OutBufferSizeNull, "{}", 0)]
        [InlineData((uint)Error.IncorrectInput, "{'keyType': 'DSA'}")]
        [InlineData((uint)Error.UrlEmpty, "{'url': ''}")]
        [InlineData((uint)Error.IncorrectTlsValue, "{'url': 'https://127.0.0.1/scep', 'tls': 5}")]
        [InlineData((uint)Error.NotFoundCryptoProvider, "{'update': false, 'cryptoProvider': 'No Such Provider'}")]
        [InlineData((uint)Error.NotFoundPrivateKey, "{'certificate id': '00 11 22 33 44 55 66 77 88 99 AA BB CC DD EE FF 00 11 22 33'}")]
        [InlineData((uint)Error.IncorrectKeySize, "{'keySize': 2048}")]
        public void InputErrorsReturnTheirCodes(uint expected, string patch, uint outSize = 1024, bool nullBuffer = false)
        {
            var request = Request("Input Error");
            request.Merge(JObject.Parse(patch));
            Assert.Equal(expected, KeyManagerProcess(request, out _, outSize, nullBuffer));
            // Input errors must be found before any request reaches the server.
            Assert.DoesNotContain("Input Error", server.Issued());
        }

        [Theory]
        [InlineData((uint)Error.DownloadCaCertScepFailed, "http", false, false)]
        [InlineData((uint)Error.ServerCertValidationCheckError, "https", true, true)]
        [InlineData((uint)Error.DownloadCaCertScepFailed, "https", true, false)]
        public void ConnectionErrorsReturnTheirCodes(uint expected, string scheme, bool tls, bool checkServerCertificate)
        {
            var request = Request("Connection Error");
            // Without TLS the port is freshly free, so nothing answers. With TLS, s_server
            // answers: a certificate check rejects it, and without one its page is not a CA
            // certificate.
            request["url"] = scheme + "://127.0.0.1:" + (tls ? server.TlsPort : ScepServerFixture.FreePort()) + "/scep";
            request["tls"] = 3072;
            request["checkServerCertificate"] = checkServerCertificate;
            Assert.Equal(expected, KeyManagerProcess(request, out _));
            // サーバー証明書チェックの無効化はこの呼び出しの通信だけ
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
        }
    }
}
