/*
 * Tests signing, building the string to sign, key loading, error logging and posting through the
 * library's public calls. CertFile and Password are shared by the tests. Results are checked
 * independently with BouncyCastle: the signature is parsed and verified, and the key is matched to
 * the certificate's public point. Sending is tested against a local HttpListener that echoes what
 * it receives.
 */
using LantaVan;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace LantaVan.Tests
{
    /// <summary>
    /// Tests through the library's public calls, with the test certificate file tests/test.sm2.
    /// </summary>
    public class HZSignTests
    {
        private static readonly string CertFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test.sm2");
        private const string Password = "test1234";

        private static Dictionary<string, object> Map()
        {
            return new Dictionary<string, object> { { "orderNo", "A1001" }, { "amount", 100 }, { "merchantId", "M01" } };
        }

        private static byte[] FileDer()
        {
            // The .sm2 file holds Base64 text, and decoding it gives the DER bytes taken by
            // GetCertFromSM2 and GetPrivateKeyFromSM2.
            return Convert.FromBase64String(Encoding.UTF8.GetString(SecurityUtils2.ReadFile(CertFile)));
        }

        [Fact]
        public void SignGivesDetachedSm2SignatureCarryingTheCertificate()
        {
            var map = Map();
            // The signature is returned as Base64 of a ContentInfo structure.
            var outer = ContentInfo.GetInstance(Asn1Object.FromByteArray(Convert.FromBase64String(new HZSign().Sign(CertFile, Password, map))));
            Assert.Equal("1.2.156.10197.6.1.4.2.2", outer.ContentType.Id);

            var signedData = SignedData.GetInstance(outer.Content);
            var cert = SecurityUtils2.GetCertFromSM2(FileDer());
            Assert.Equal(cert.GetEncoded(), signedData.Certificates[0].GetEncoded());

            var verifier = new SM2Signer(new SM3Digest());
            // SM2 mixes a user ID into the signed value, so verification only succeeds with the
            // same ID string the signer used.
            verifier.Init(false, new ParametersWithID(cert.GetPublicKey(), Strings.ToByteArray("1234567812345678")));
            // The signed content is not carried in the SignedData, so the verifier rebuilds it
            // from the same map.
            var data = SecurityUtils2.PrepareSignData(map);
            verifier.BlockUpdate(data, 0, data.Length);
            Assert.True(verifier.VerifySignature(SignerInfo.GetInstance(signedData.SignerInfos[0]).EncryptedDigest.GetOctets()));
        }

        [Fact]
        public void PrepareSignDataSortsKeysWritesNullsEmptyAndDropsTheLastAmpersand()
        {
            var map = new Dictionary<string, object> { { "b", 2 }, { "c", null }, { "a", "1" } };
            // Keys sorted give a, b, c; the null value of c is written as empty, giving
            // "a=1&b=2&c=" with no trailing ampersand.
            Assert.Equal("a=1&b=2&c=", Encoding.UTF8.GetString(SecurityUtils2.PrepareSignData(map)));
            Assert.Empty(SecurityUtils2.PrepareSignData(new Dictionary<string, object>()));
        }

        [Fact]
        public void KeyFromTheFileBelongsToItsCertificate()
        {
            byte[] der;
            // Another reader that shares the file for reading only must not stop it being read.
            using (new FileStream(CertFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                der = FileDer();
            }
            var key = SecurityUtils2.GetPrivateKeyFromSM2(der, Password);
            var publicKey = (ECPublicKeyParameters)SecurityUtils2.GetCertFromSM2(der).GetPublicKey();
            // The private scalar D times the generator G must give the certificate's public point
            // Q; Normalize puts the point in affine form so Equal compares coordinates.
            Assert.Equal(publicKey.Q, key.Parameters.G.Multiply(key.D).Normalize());
        }

        [Fact]
        public void WrongPasswordThrowsAndIsLogged()
        {
            // This is the path LoggerHelper.PayLog uses for the name HZPay_Err. Deleting it first
            // means only lines from this run are checked.
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "HZPay_Err_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            File.Delete(log);
            Assert.ThrowsAny<Exception>(() => new HZSign().Sign(CertFile, "wrong", Map()));
            var text = File.ReadAllText(log);
            // Both the key loading and Sign write a line, each prefixed with its method name.
            Assert.Contains(" GetPrivateKeyFromSM2-", text);
            Assert.Contains(" Sign-", text);
        }

        [Fact]
        public void SendPostsJsonAndReturnsTheReplyObject()
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            var answering = Task.Run(() =>
            {
                // Exactly two requests are served, one per Send call; answering.Wait would block
                // if fewer arrived.
                for (var i = 0; i < 2; i++)
                {
                    var context = server.GetContext();
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/fail" ? 500 : 200;
                    // The posted body is wrapped as the echo field, so the reply shows what Send
                    // serialized.
                    var reply = Encoding.UTF8.GetBytes("{\"echo\":" + body + "}");
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            });

            var result = SecurityUtils2.Send(url, new Dictionary<string, object> { { "orderNo", "A1001" } });
            // A nested JSON object comes back as a Dictionary.
            Assert.Equal("A1001", ((Dictionary<string, object>)result["echo"])["orderNo"]);
            // A 500 status from /fail makes Send throw.
            Assert.Throws<HttpRequestException>(() => SecurityUtils2.Send(url + "fail", Map()));
            answering.Wait();
            server.Stop();
        }
    }
}
