/*
 * Encrypts and decrypts job segments with AES in CBC mode with PKCS7 padding, under a key fixed at
 * construction. Encryption serializes SignedSegmentData to UTF-8 JSON, encrypts it under a fresh
 * random IV, and returns the Base64 of the IV followed by the ciphertext. Decryption reverses each
 * step and needs the same key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObdaRa.DTOs;
using ObdaRa.Internal.Rest;

namespace ObdaRa.Internal.Encryption {
    internal class JobEncryption : IJobEncryption {
        private readonly byte[] _encryptionKey;

        public JobEncryption(byte[] encryptionKey) {
            _encryptionKey = encryptionKey;
        }

        public string EncryptJobSegment(TaltetraVersion requiredDentalCamVersion, byte[] segmentData) {
            var signedData = new SignedSegmentData(requiredDentalCamVersion, segmentData);
            return EncryptSignedData(signedData);
        }

        public string EncryptSignedData(SignedSegmentData signedSegmentData) {
            if (signedSegmentData == null) throw new ArgumentNullException(nameof(signedSegmentData));
                
            // The default options keep the property names DentalCamVersion and Data; the bytes
            // become a Base64 string and the version becomes "1.2.3" through its converter.
            var json = JsonSerializer.Serialize(signedSegmentData);
            var jsonBytes = Encoding.UTF8.GetBytes(json);

            // Generate a random IV
            byte[] iv;
            using var aes = Aes.Create();
            // Assigning Key throws unless the key is 16, 24 or 32 bytes long.
            aes.Key = _encryptionKey;
            aes.GenerateIV();
            iv = aes.IV;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
            using var ms = new MemoryStream();
            // The IV is stored unencrypted ahead of the ciphertext, and DecryptSignedData relies
            // on this layout. For example, 40 bytes of JSON pad to 48, giving 64 bytes and 88
            // Base64 characters.
            ms.Write(iv, 0, iv.Length); // Write IV first
            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write)) {
                cs.Write(jsonBytes, 0, jsonBytes.Length);
                // Writes the padded last block; the output is read only after this, and ToArray
                // still works once the CryptoStream has closed the MemoryStream.
                cs.FlushFinalBlock();
            }
            
            return Convert.ToBase64String(ms.ToArray());
        }

        public SignedSegmentData DecryptSignedData(string encryptedSignature) {
            var bytes = Convert.FromBase64String(encryptedSignature);

            // Extract the IV from the first 16 bytes
            var iv = new byte[16]; // AES block size
            // Input shorter than 16 bytes makes this copy throw before any decryption runs.
            Array.Copy(bytes, iv, iv.Length);

            var encryptedData = new byte[bytes.Length - iv.Length];
            Array.Copy(bytes, iv.Length, encryptedData, 0, encryptedData.Length);

            using var aes = Aes.Create();
            aes.Key = _encryptionKey;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
            using var ms = new MemoryStream(encryptedData);
            using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var sr = new StreamReader(cs);

            var jsonString = sr.ReadToEnd();
            return JsonSerializer.Deserialize<SignedSegmentData>(jsonString)
                   ?? throw new InvalidOperationException("Deserialization returned null.");
        }
    }
}
