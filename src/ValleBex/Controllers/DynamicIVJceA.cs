/*
 * Encrypts and decrypts strings with AES-CBC and PKCS7 under a hex-encoded key, with a fresh IV in
 * front of each ciphertext so the same text encrypts differently each time. Encrypt and Decrypt
 * share one key path: whitespace is stripped, the hex is parsed by hand, and the byte count must
 * be 16, 24 or 32. The IV comes byte by byte from a secure random source limited to an ASCII
 * range, using rejection sampling. Bad input is thrown to the caller as ArgumentNullException,
 * ArgumentException, FormatException or CryptographicException, rather than logged.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValleBex.Controllers
{
    public static class DynamicIVJceA
    {
        /// <summary>
        /// Encrypt using AES-CBC + PKCS7; IV is random printable ASCII (codes 47–126).
        /// Returns Base64(IV || ciphertext).
        /// </summary>
        public static string Encrypt(string dataToEncrypt, string secretKeyHex)
        {
            if (dataToEncrypt == null) throw new ArgumentNullException(nameof(dataToEncrypt));
            if (secretKeyHex == null) throw new ArgumentNullException(nameof(secretKeyHex));

            // Example: a 64-character hex string parses to 32 bytes and selects AES-256, and 48
            // characters give AES-192.
            byte[] key = HexToBytes(NormalizeHex(secretKeyHex));
            ValidateAesKeyLength(key.Length);
            byte[] iv = GenerateAsciiIv(16);

            byte[] plain = Encoding.UTF8.GetBytes(dataToEncrypt);

            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;

                using (var enc = aes.CreateEncryptor())
                {
                    // Example: 5 bytes of text pad to one 16-byte block, so IV plus ciphertext is
                    // 32 bytes and 44 Base64 characters.
                    byte[] cipher = enc.TransformFinalBlock(plain, 0, plain.Length);

                    // Prepend IV (non-secret) and Base64
                    byte[] combined = new byte[iv.Length + cipher.Length];
                    Buffer.BlockCopy(iv, 0, combined, 0, iv.Length);
                    Buffer.BlockCopy(cipher, 0, combined, iv.Length, cipher.Length);

                    return Convert.ToBase64String(combined);
                }
            }
        }

        /// <summary>
        /// Decrypt from Base64 where the first 16 bytes are the IV, followed by ciphertext.
        /// </summary>
        public static string Decrypt(string encryptedBase64, string secretKeyHex)
        {
            if (encryptedBase64 == null) throw new ArgumentNullException(nameof(encryptedBase64));
            if (secretKeyHex == null) throw new ArgumentNullException(nameof(secretKeyHex));

            byte[] key = HexToBytes(NormalizeHex(secretKeyHex));
            ValidateAesKeyLength(key.Length);

            byte[] payload = Convert.FromBase64String(encryptedBase64);
            // At least one byte beyond the IV is required. A ciphertext length that is not a
            // multiple of 16, or bad padding from a wrong key, makes TransformFinalBlock throw
            // CryptographicException.
            if (payload.Length <= 16)
                throw new ArgumentException("Encrypted input too short (must contain IV + ciphertext).", nameof(encryptedBase64));

            // Splits the payload in the layout Encrypt writes: the first 16 bytes are the IV and
            // the rest is ciphertext.
            byte[] iv = new byte[16];
            byte[] cipher = new byte[payload.Length - 16];
            Buffer.BlockCopy(payload, 0, iv, 0, 16);
            Buffer.BlockCopy(payload, 16, cipher, 0, cipher.Length);

            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;

                using (var dec = aes.CreateDecryptor())
                {
                    byte[] plain = dec.TransformFinalBlock(cipher, 0, cipher.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        // -------------------- Helpers --------------------

        private static string NormalizeHex(string hex)
        {
            // remove spaces/newlines and normalize to lowercase
            var compact = new string(hex.Where(c => !char.IsWhiteSpace(c)).ToArray());
            // Only whitespace is removed, so dashes or a 0x prefix remain and are rejected as
            // invalid hex characters. Parsing accepts both letter cases either way.
            return compact.ToLowerInvariant();
        }

        private static void ValidateAesKeyLength(int keyBytes)
        {
            switch (keyBytes)
            {
                case 16: case 24: case 32: return;
                default:
                    throw new ArgumentException("AES key must be 16, 24, or 32 bytes (32/48/64 hex chars).");
            }
        }

        private static byte[] HexToBytes(string hex)
        {
            // A trailing half byte cannot be paired, so odd-length input is rejected before any
            // parsing.
            if ((hex.Length % 2) != 0)
                throw new ArgumentException("Hex length must be even.");
            int len = hex.Length / 2;
            byte[] bytes = new byte[len];
            for (int i = 0; i < len; i++)
            {
                int hi = ConvertFromHex(hex[2 * i]);
                int lo = ConvertFromHex(hex[2 * i + 1]);
                if (hi < 0 || lo < 0) throw new ArgumentException("Invalid hex character.");
                // Example: "a3" gives hi 10 and lo 3, so (10 << 4) | 3 = 163.
                bytes[i] = (byte)((hi << 4) | lo);
            }
            return bytes;
        }

        private static int ConvertFromHex(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return 10 + c - 'a';
            if (c >= 'A' && c <= 'F') return 10 + c - 'A';
            // Returns -1 to mark a non-hex character, which HexToBytes then rejects.
            return -1;
        }

        private static byte[] GenerateAsciiIv(int length, int minAsciiInclusive = 47, int maxAsciiInclusive = 126)
        {
            // Dynamic IV drawn from a printable ASCII range
            if (length != 16)
                throw new ArgumentException("IV must be 16 bytes.");
            if (minAsciiInclusive < 0 || maxAsciiInclusive > 255 || minAsciiInclusive > maxAsciiInclusive)
                throw new ArgumentOutOfRangeException(nameof(minAsciiInclusive), "ASCII bounds invalid.");

            byte[] iv = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < length; i++)
                {
                    // unbiased range mapping
                    int range = (maxAsciiInclusive - minAsciiInclusive) + 1;
                    // With the default bounds, range is 126 - 47 + 1 = 80 and cutoff is (256 / 80)
                    // * 80 = 240. Bytes 240 to 255 are redrawn, and 0 to 239 map evenly, three per
                    // value, onto 47 to 126. For example, a draw of 100 gives 47 + 20 = 67.
                    int cutoff = (256 / range) * range;

                    int v;
                    do
                    {
                        // The random byte is drawn straight into its final slot as scratch space
                        // and is overwritten after mapping.
                        rng.GetBytes(iv, i, 1);
                        v = iv[i];
                    } while (v >= cutoff);

                    iv[i] = (byte)(minAsciiInclusive + (v % range));
                }
            }
            return iv;
        }
    }
}
