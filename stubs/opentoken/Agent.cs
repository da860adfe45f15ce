// Stand-in for opentoken.Agent of the SSO server's OpenToken agent library, which cannot be had
// here: reads and writes OpenTokens in the published layout (draft-smith-opentoken-02), with
// AES-256, AES-128 or 3DES in CBC mode, an HMAC-SHA1 check, zlib compression and time checks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace opentoken
{
    public class Agent
    {
        private const string TIME_FORMAT = "yyyy-MM-dd'T'HH:mm:ss'Z'";
        private AgentConfiguration configuration;

        public Agent(AgentConfiguration configuration)
        {
            this.configuration = configuration;
        }

        // The token under the agent's token name, from the query string, else the form, else the cookie.
        public MultiStringDictionary ReadTokenMultiStringDictionary(HttpRequest request)
        {
            string name = configuration.TokenName;
            HttpCookie cookie = request.Cookies.Get(name);
            string token = request.QueryString[name] ?? request.Form[name] ?? (cookie == null ? null : cookie.Value);
            if (token == null)
            {
                return null;
            }

            MultiStringDictionary attributes = Decode(token);
            DateTime now = DateTime.UtcNow;
            if (GetTime(attributes, "not-before") > now.AddSeconds(configuration.TokenNotBeforeTolerance))
            {
                throw new TokenException("Token is not yet valid.");
            }
            if (now >= GetTime(attributes, "not-on-or-after"))
            {
                throw new TokenExpiredException("Token has expired.");
            }
            if (now > GetTime(attributes, "renew-until"))
            {
                throw new TokenExpiredException("Token can no longer be renewed.");
            }
            return attributes;
        }

        // A new token of the same attributes, valid from now for the agent's token lifetime.
        public string WriteToken(MultiStringDictionary attributes)
        {
            DateTime now = DateTime.UtcNow;
            MultiStringDictionary token = new MultiStringDictionary();
            foreach (KeyValuePair<string, List<string>> attribute in attributes)
            {
                token[attribute.Key] = new List<string>(attribute.Value);
            }
            Func<int, List<string>> time = seconds => new List<string> { now.AddSeconds(seconds).ToString(TIME_FORMAT, CultureInfo.InvariantCulture) };
            token["not-before"] = time(0);
            token["not-on-or-after"] = time(configuration.TokenLifetime);
            if (!token.ContainsKey("renew-until"))
            {
                token["renew-until"] = time(configuration.TokenRenewUntil);
            }

            string payload = string.Join("\n", token.SelectMany(attribute => attribute.Value.Select(value => attribute.Key + "=" + value)));
            byte[] clear = Encoding.UTF8.GetBytes(payload);
            int suite = configuration.CipherSuite;
            using (SymmetricAlgorithm cipher = CreateCipher(suite))
            {
                byte[] compressed = Compress(clear);
                byte[] cipherText = cipher.CreateEncryptor().TransformFinalBlock(compressed, 0, compressed.Length);
                MemoryStream layout = new MemoryStream();
                layout.Write(Encoding.ASCII.GetBytes("OTK"), 0, 3);
                layout.WriteByte(1);
                layout.WriteByte((byte)suite);
                layout.Write(Mac(cipher.Key, suite, cipher.IV, new byte[0], clear), 0, 20);
                layout.WriteByte((byte)cipher.IV.Length);
                layout.Write(cipher.IV, 0, cipher.IV.Length);
                layout.WriteByte(0);
                layout.WriteByte((byte)(cipherText.Length >> 8));
                layout.WriteByte((byte)cipherText.Length);
                layout.Write(cipherText, 0, cipherText.Length);
                return Convert.ToBase64String(layout.ToArray()).Replace('+', '-').Replace('/', '_').Replace('=', '*');
            }
        }

        private MultiStringDictionary Decode(string token)
        {
            byte[] clear;
            try
            {
                BinaryReader reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(
                    token.Replace('-', '+').Replace('_', '/').Replace('*', '='))));
                if (Encoding.ASCII.GetString(reader.ReadBytes(3)) != "OTK" || reader.ReadByte() != 1)
                {
                    throw new TokenException("Token is not an OpenToken of version 1.");
                }
                int suite = reader.ReadByte();
                if (suite != configuration.CipherSuite)
                {
                    throw new TokenException("Token has cipher suite " + suite + ", not " + configuration.CipherSuite + ".");
                }
                byte[] hmac = reader.ReadBytes(20);
                byte[] iv = reader.ReadBytes(reader.ReadByte());
                byte[] keyInfo = reader.ReadBytes(reader.ReadByte());
                int length = reader.ReadByte() << 8 | reader.ReadByte();
                byte[] cipherText = reader.ReadBytes(length);
                using (SymmetricAlgorithm cipher = CreateCipher(suite))
                {
                    clear = Decompress(cipher.CreateDecryptor(cipher.Key, iv).TransformFinalBlock(cipherText, 0, cipherText.Length));
                    if (!hmac.SequenceEqual(Mac(cipher.Key, suite, iv, keyInfo, clear)))
                    {
                        throw new TokenException("Token HMAC does not match.");
                    }
                }
            }
            catch (Exception ex) when (!(ex is TokenException))
            {
                throw new TokenException("Token could not be decoded: " + ex.Message);
            }

            MultiStringDictionary attributes = new MultiStringDictionary();
            foreach (string line in Encoding.UTF8.GetString(clear).Split('\n'))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    string key = line.Substring(0, separator);
                    if (!attributes.ContainsKey(key))
                    {
                        attributes[key] = new List<string>();
                    }
                    attributes[key].Add(line.Substring(separator + 1));
                }
            }
            return attributes;
        }

        private static DateTime GetTime(MultiStringDictionary attributes, string key)
        {
            DateTime time;
            if (!attributes.ContainsKey(key) || !DateTime.TryParseExact(attributes[key][0], TIME_FORMAT, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time))
            {
                throw new TokenException("Token has no valid '" + key + "'.");
            }
            return time;
        }

        // The suite's cipher in CBC mode, keyed by PBKDF2 over the password.
        private SymmetricAlgorithm CreateCipher(int suite)
        {
            SymmetricAlgorithm cipher;
            int keyLength;
            switch (suite)
            {
                case 1: cipher = Aes.Create(); keyLength = 32; break;
                case 2: cipher = Aes.Create(); keyLength = 16; break;
                case 3: cipher = TripleDES.Create(); keyLength = 24; break;
                default: throw new TokenException("Cipher suite " + suite + " is not supported.");
            }
            cipher.Mode = CipherMode.CBC;
            cipher.Padding = PaddingMode.PKCS7;
            cipher.Key = new Rfc2898DeriveBytes(configuration.Password, new byte[8], 1000).GetBytes(keyLength);
            return cipher;
        }

        private static byte[] Mac(byte[] key, int suite, byte[] iv, byte[] keyInfo, byte[] clear)
        {
            using (HMACSHA1 hmac = new HMACSHA1(key))
            {
                byte[] data = new byte[] { 1, (byte)suite }.Concat(iv).Concat(keyInfo).Concat(clear).ToArray();
                return hmac.ComputeHash(data);
            }
        }

        // zlib (RFC 1950): a 2-byte header, raw DEFLATE, then the Adler-32 of the clear bytes.
        private static byte[] Compress(byte[] clear)
        {
            MemoryStream output = new MemoryStream();
            output.WriteByte(0x78);
            output.WriteByte(0x9C);
            using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress, true))
            {
                deflate.Write(clear, 0, clear.Length);
            }
            uint a = 1, b = 0;
            foreach (byte x in clear)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            output.Write(BitConverter.GetBytes(b << 16 | a).Reverse().ToArray(), 0, 4);
            return output.ToArray();
        }

        private static byte[] Decompress(byte[] compressed)
        {
            MemoryStream output = new MemoryStream();
            using (DeflateStream inflate = new DeflateStream(new MemoryStream(compressed, 2, compressed.Length - 2), CompressionMode.Decompress))
            {
                inflate.CopyTo(output);
            }
            return output.ToArray();
        }
    }
}
