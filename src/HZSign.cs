/*
 * Builds a base64 signed-data structure that signs a request map with SM2 over SM3, and posts JSON
 * requests. Sign turns the map into canonical bytes with PrepareSignData and loads a base64 key
 * file through ReadFile. GetPrivateKeyFromSM2 decrypts the private key, using KDF for the SM4 key
 * and IV, and GetCertFromSM2 pulls the certificate out of the same blob. Sign then signs the bytes
 * and wraps the signature and certificate in ASN.1. The static curve parameters and signer ID are
 * shared by every call. Send is independent of signing.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Http;
using Org.BouncyCastle.Crypto.Generators;
using System.Security;
using Org.BouncyCastle.Math.EC;
using Common;
using Newtonsoft.Json;

namespace LantaVan
{
    /// <summary>
    /// 签名
    /// </summary>
    public class HZSign
    {
        /// <param name="certurl"></param>
        /// <param name="certpassword"></param>
        /// <param name="map"></param>
        public string Sign(string certurl, string certpassword, Dictionary<string, object> map)
        {
            // The count argument is passed through as 10, and Sign does not read it.
            return new SecurityUtils2().Sign(certurl, certpassword, map, 10);
        }
    }

    /// <summary>
    /// 签名 实现类
    /// </summary>
    public class SecurityUtils2
    {
        /// <summary>
        /// Passed as the SM2 signer ID through ParametersWithID, so it is mixed into the hash
        /// before the message and a verifier must use the same bytes.
        /// </summary>
        private static readonly byte[] userId = Strings.ToByteArray("1234567812345678");
        private static readonly X9ECParameters x9 = ECNamedCurveTable.GetByName("sm2p256v1");
        /// <summary>
        /// Built once from the named curve; every decrypted private scalar is bound to these
        /// parameters.
        /// </summary>
        private static readonly ECDomainParameters domainParams = new ECDomainParameters(x9.Curve, x9.G, x9.N, x9.H, x9.GetSeed());

        /// <summary>
        /// Blocks on the async calls with Result and Wait. A non-success status throws from
        /// EnsureSuccessStatusCode, and null is returned only when the response has no content. A
        /// reply that is not a JSON object fails the dictionary cast.
        /// </summary>
        public static Dictionary<string, object> Send(string url, object data)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            string req = serializer.Serialize(data);
            Console.WriteLine("SEND:\r\n" + req);

            var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(req);
            var response = client.SendAsync(request).Result;
            response.EnsureSuccessStatusCode();
            var content = response.Content;
            if (content != null)
            {
                var reply = content.ReadAsStringAsync();
                reply.Wait();
                req = reply.Result;
                Console.WriteLine("RECV:\r\n" + req);

                return (Dictionary<string, object>)serializer.DeserializeObject(req);
            }
            return null;
        }

        /// <summary>
        /// Sorts the keys with the default string comparer and joins them as key=value pairs. For
        /// example {b:2, a:1} gives "a=1&amp;b=2", a null value gives "a=", and an empty map gives
        /// zero bytes. Values are formatted with their ToString.
        /// </summary>
        public static byte[] PrepareSignData(Dictionary<string, object> data)
        {
            List<string> list = data.Keys.ToList();
            list.Sort();

            StringBuilder builder = new StringBuilder();
            foreach (var key in list)
            {
                object value = data[key];
                builder.Append(key).Append('=').Append(value).Append('&');
            }
            // Drops the trailing separator left by the loop, so a single entry "a=1&" becomes
            // "a=1".
            if (builder.Length > 1 && builder[builder.Length - 1] == '&')
            {
                builder.Remove(builder.Length - 1, 1);
            }

            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        /// <param name="sm2"></param>
        /// <param name="password"></param>
        /// <param name="map"></param>
        /// <param name="count"></param>
        public string Sign(string sm2, string password, Dictionary<string, object> map, int count = 10)
        {
            try
            {
                var data = PrepareSignData(map);

                // The key file holds base64 text of one DER blob, which is decoded once and used
                // for both the private key and the certificate.
                byte[] sm2data = SecurityUtils2.ReadFile(sm2);
                byte[] der = Convert.FromBase64String(Encoding.UTF8.GetString(sm2data));
                var key = SecurityUtils2.GetPrivateKeyFromSM2(der, password);
                var signer = new SM2Signer(new SM3Digest());
                // True selects signing mode. The signature covers the canonical bytes directly,
                // because no signed attributes are added further down.
                signer.Init(true, new ParametersWithID(key, userId));
                signer.BlockUpdate(data, 0, data.Length);
                var signature = signer.GenerateSignature();
                var cert = SecurityUtils2.GetCertFromSM2(der);

                var issuerAndSerialNumber = new IssuerAndSerialNumber(cert.IssuerDN, cert.SerialNumber);
                // The set and the single identifier use the same OID, so the signer's digest
                // algorithm appears in the SignedData digest list.
                var digestAlgorithms = new DerSet(new AlgorithmIdentifier(new DerObjectIdentifier("1.2.156.10197.1.401"), DerNull.Instance));
                var digestAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier("1.2.156.10197.1.401"), DerNull.Instance);
                var signatureAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier("1.2.156.10197.1.301.1"), DerNull.Instance);
                var signerInfo = new SignerInfo(new DerInteger(1), issuerAndSerialNumber, digestAlgorithm, null, signatureAlgorithm, new DerOctetString(signature), null);
                // The inner content is null, so the signed data is detached and a verifier must
                // rebuild the same bytes with PrepareSignData.
                var contentInfo = new ContentInfo(new DerObjectIdentifier("1.2.156.10197.6.1.4.2.1"), null);
                var signers = new DerSet(signerInfo);
                Asn1EncodableVector certVector = new Asn1EncodableVector();
                // Re-parses the certificate's encoding into an ASN.1 object so it can be embedded
                // in the certificate set.
                certVector.Add(Asn1Object.FromByteArray(cert.GetEncoded()));
                var certs = new BerSet(certVector);
                // No CRLs are included. The version, digest set, content, certificates and signers
                // follow SignedData order.
                var signedData = new SignedData(new DerInteger(1), digestAlgorithms, contentInfo, certs, null, signers);
                var signedContentInfo = new ContentInfo(new DerObjectIdentifier("1.2.156.10197.6.1.4.2.2"), signedData);
                var detachedSignature = signedContentInfo.GetEncoded();
                return Convert.ToBase64String(detachedSignature);
            }
            catch (System.Exception ex)
            {
                // Logs the serialized exception, then rethrows with the original stack, so callers
                // still see the failure.
                LoggerHelper.PayLog("HZPay_Err", "Sign-" + JsonConvert.SerializeObject(ex));
                throw;
            }
        }

        /// <summary>
        /// GetPrivateKeyFromSM2(byte[] sm2, string password)
        /// 获取私钥
        /// </summary>
        /// <param name="sm2"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static ECPrivateKeyParameters GetPrivateKeyFromSM2(byte[] sm2, string password)
        {
            try
            {
                // Expects an outer sequence whose element 1 is a sequence holding the encrypted
                // key octets at index 2. Any other shape throws a cast or index exception, which
                // is logged below.
                var seq = Asn1Sequence.GetInstance(sm2);
                var o = ((Asn1Sequence)seq[1])[2];

                var data = ((Asn1OctetString)o).GetOctets();

                // The 32-byte KDF output is split in two: bytes 0–15 become the CBC IV and bytes
                // 16–31 the SM4 key.
                var k = KDF(Encoding.UTF8.GetBytes(password));
                var iv = new byte[16];
                Array.Copy(k, 0, iv, 0, 16);
                var k2 = new byte[16];
                Array.Copy(k, 16, k2, 0, 16);

                var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new SM4Engine()), new Pkcs7Padding());
                var ivAndKey = new ParametersWithIV(new KeyParameter(k2), iv);
                cipher.Init(false, ivAndKey);
                // GetOutputSize is only an upper bound when decrypting. After padding is removed,
                // n holds the real plaintext length.
                var data2 = new byte[cipher.GetOutputSize(data.Length)];
                var n = cipher.ProcessBytes(data, 0, data.Length, data2, 0);
                n += cipher.DoFinal(data2, n);
                byte[] data3;
                // BigInteger(byte[]) reads big-endian two's complement, so a zero byte is
                // prepended when the top bit is set to keep the scalar positive. For example, 0x80
                // 0x01 becomes 0x00 0x80 0x01. The array is also trimmed to n bytes.
                if (n < data2.Length)
                {
                    var offset = 0;
                    if (data2[0] >= 128)
                        offset = 1;
                    data3 = new byte[offset + n];
                    Array.Copy(data2, 0, data3, offset, n);
                }
                else if (data2[0] >= 128)
                {
                    data3 = new byte[data2.Length + 1];
                    Array.Copy(data2, 0, data3, 1, data2.Length);
                }
                else
                {
                    data3 = data2;
                }

                return new ECPrivateKeyParameters(new BigInteger(data3), domainParams);
            }
            catch (System.Exception ex)
            {
                LoggerHelper.PayLog("HZPay_Err", "GetPrivateKeyFromSM2-" + JsonConvert.SerializeObject(ex));
                throw;
            }
        }

        /// <summary>
        /// GetCertFromSM2(byte[] sm2)
        /// </summary>
        /// <param name="sm2"></param>
        /// <returns></returns>
        public static X509Certificate GetCertFromSM2(byte[] sm2)
        {
            // Reads the certificate DER from the octet string at index 1 of the outer sequence's
            // element 2. Errors are not caught here and surface through Sign's handler.
            var seq = Asn1Sequence.GetInstance(sm2);
            var o = ((Asn1Sequence)seq[2])[1];
            var data = ((Asn1OctetString)o).GetOctets();
            return new X509Certificate(X509CertificateStructure.GetInstance(data));
        }

        /// <summary>
        /// KDF(byte[] z)
        /// </summary>
        /// <param name="z"></param>
        /// <returns></returns>
        private static byte[] KDF(byte[] z)
        {
            // Hashes the password once with the big-endian counter 1 appended. SM3 yields exactly
            // 32 bytes, which is what the IV and key split needs.
            byte[] ct = new byte[] { 0x00, 0x00, 0x00, 0x01 };

            var sm3 = new SM3Digest();
            sm3.BlockUpdate(z, 0, z.Length);
            sm3.BlockUpdate(ct, 0, ct.Length);
            var ret = new byte[32];
            sm3.DoFinal(ret, 0);

            return ret;
        }

        /// <summary>
        /// ReadFile(string filePath)
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static byte[] ReadFile(string filePath)
        {
            // Returns the raw file bytes; Sign decodes them as UTF-8 base64 text.
            FileStream temp = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            byte[] data = new byte[temp.Length];
            temp.Read(data, 0, data.Length);
            temp.Close();
            return data;
        }
    }
}
