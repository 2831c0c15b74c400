/*
 * Provides the symmetric and RSA steps for sending an encrypted, signed request and reading an
 * encrypted response. A random 32-character hex string serves directly as the AES-CBC key text,
 * and its first 16 characters serve as the IV. EncryptRequestPayload and DecryptResponse must
 * receive the same string to round-trip. SignRequestPayload signs the plain text with a
 * certificate's private key. DecryptResponsePayload first unwraps an RSA-encrypted key with that
 * same certificate and then passes it to DecryptResponse. Failures are logged under the
 * PendingTrxn category and returned as empty or null results, except certificate loading during
 * signing.
 */
using ValleBex.SqlLiteDB;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Rallelor.DataShare.Service.Helper;
public static class AES256Encryption
{
    /// <summary>
    /// Draws 16 random bytes and renders them as lowercase hex without dashes, giving 32
    /// characters. As UTF-8 text those are 32 bytes, the size the 256-bit key setting below uses.
    /// Example: bytes 0A FF become "0A-FF" from BitConverter and then "0aff".
    /// </summary>
    public static string Generate256BitHexKey()
    {
        using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
        {
            byte[] key = new byte[16];
            rng.GetBytes(key);
            return BitConverter.ToString(key).Replace("-", "").ToLower();
        }
    }

    public static string EncryptRequestPayload(string content, string key)
    {
        try
        {
            string aesPassword = key;
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256; // Set the key size to 256 bits
                aes.Padding = PaddingMode.PKCS7;
                aes.Mode = CipherMode.CBC;
                // The key string's UTF-8 bytes become the key, so their count must be a valid AES
                // size, which is 32 for a generated key. The IV reuses the first 16 characters, so
                // a key shorter than 16 makes Substring throw, and the catch turns that into an
                // empty result.
                aes.Key = Encoding.UTF8.GetBytes(aesPassword);
                aes.IV = Encoding.UTF8.GetBytes(aesPassword.Substring(0, 16));
                byte[] clearBytes = Encoding.UTF8.GetBytes(content);
                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using MemoryStream memoryStream = new MemoryStream();
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    // FlushFinalBlock writes the PKCS7 padding, so the stream is read only after
                    // it. For example, 20 bytes of UTF-8 text become 32 bytes of ciphertext, which
                    // is 44 Base64 characters.
                    cryptoStream.Write(clearBytes, 0, clearBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    byte[] encryptedBytes = memoryStream.ToArray();
                    memoryStream.Close(); // Close the underlying stream
                    memoryStream.Flush(); // Flush the underlying stream
                    cryptoStream.Close(); // Close the crypto stream
                    return Convert.ToBase64String(encryptedBytes);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure reaches the caller as an empty string, not as an exception.
            Common.WriteErrorLog($"EncryptRequestPayload(), Failed to Encrypt Request Payload Json Data Error: {ex.ToString()}", "PendingTrxn");
            return string.Empty;
        }
    }

    public static string SignRequestPayload(string jsonData)
    {
        byte[] signedBytes;
        string signedData = "";

        string certificatePath = Config.SICertificatePath;

        using (var rsaProvider = new RSACryptoServiceProvider(2048))
        {            
            // Loading the certificate sits outside the try, so a missing file or a wrong password
            // reaches the caller as an exception instead of an empty signature.
            X509Certificate2 cert = new X509Certificate2(certificatePath, Config.SIPassword, X509KeyStorageFlags.Exportable);
            // Exports the private parameters so they can be imported into the local provider; this
            // depends on the Exportable flag above.
            string privateKey = cert.PrivateKey.ToXmlString(true);
            rsaProvider.PersistKeyInCsp = false;
            byte[] bytesToSign = Encoding.UTF8.GetBytes(jsonData);
            try
            {
                rsaProvider.FromXmlString(privateKey);
                // Hashes with SHA-256 and signs the digest. For a 2048-bit certificate key the
                // signature is 256 bytes, which is 344 Base64 characters.
                signedBytes = rsaProvider.SignData(bytesToSign, CryptoConfig.MapNameToOID("SHA256"));
                signedData = Convert.ToBase64String(signedBytes);
            }
            catch (CryptographicException ex)
            {
                // After a CryptographicException, signedData stays the empty string and that is
                // what is returned.
                Common.WriteErrorLog($"SignRequestPayload(), Failed to Signed the Request Payload Json Data Error: {ex.ToString()}", "PendingTrxn");
            }
            finally
            {
                rsaProvider.PersistKeyInCsp = false;
            }
        }
        return signedData;
    }

    public static string DecryptResponse(string encryptedContent, string key)
    {
        try
        {
            // Convert the AES password to bytes
            string aesPassword = key;
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256; // Set the key size to 256 bits
                aes.Padding = PaddingMode.PKCS7;
                aes.Mode = CipherMode.CBC;

                // Must be derived from the same key text EncryptRequestPayload used, or the IV and
                // key will not match.
                aes.Key = Encoding.UTF8.GetBytes(aesPassword);
                aes.IV = Encoding.UTF8.GetBytes(aesPassword.Substring(0, 16));

                // Convert the encrypted data to a byte array
                byte[] encryptedBytes = Convert.FromBase64String(encryptedContent);

                // Decrypt the encrypted data
                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using (MemoryStream memoryStream = new MemoryStream(encryptedBytes))
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                using (StreamReader streamReader = new StreamReader(cryptoStream))
                {
                    // ReadToEnd drains the CryptoStream, which removes the padding at the end. A
                    // wrong key or altered data typically surfaces here as a padding
                    // CryptographicException, which the catch below handles.
                    return streamReader.ReadToEnd();
                }
            }
        }
        catch (Exception ex)
        {
            Common.WriteErrorLog($"DecryptResponse(), Failed to Decrypt Response Payload Json Data Error: {ex.ToString()}", "PendingTrxn");
            // Unlike the encrypt path, a failure here returns null rather than an empty string.
            return null;
        }
    }

    public static string DecryptResponsePayload(string secureKey, string secureContent)
    {
        string jsonContent = string.Empty;
        try
        {
            string certificatePath = Config.SICertificatePath;
            string password = Config.SIPassword;

            X509Certificate2 cert = new X509Certificate2(certificatePath, password, X509KeyStorageFlags.Exportable);

            using (RSA rsa = (RSA)cert.PrivateKey)
            {
                byte[] dataToDecrypt = Convert.FromBase64String(secureKey);
                // OAEP with SHA-1 must match the padding used to wrap the key. The unwrapped bytes
                // are read back as UTF-8 key text for DecryptResponse.
                byte[] decryptedData = rsa.Decrypt(dataToDecrypt, RSAEncryptionPadding.OaepSHA1);
                string decryptedString = Encoding.UTF8.GetString(decryptedData);
                jsonContent = DecryptResponse(secureContent, decryptedString);
            }
        }
        catch (Exception ex)
        {
            Common.WriteErrorLog($"DecryptResponsePayload(), Failed to Decrypt Response Payload Json Data Error: {ex.ToString()}", "PendingTrxn");
        }
        // Callers can receive an empty string when this method's own steps fail, or null passed
        // through from DecryptResponse when the AES step fails.
        return jsonContent;
    }
}
