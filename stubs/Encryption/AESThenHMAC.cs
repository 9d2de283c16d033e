// Stand-in for the Encryption library that API.cs calls and no registry serves: text encrypted
// with a password (AES, then an HMAC over the result), written from its two callers.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Encryption
{
    public static class AESThenHMAC
    {
        private const int SaltSize = 16;
        private const int Iterations = 10000;

        /// <summary>Salt, IV, cipher text and HMAC-SHA256 tag, as Base64.</summary>
        public static string SimpleEncryptWithPassword(string secret, string password)
        {
            byte[] salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            using (var aes = Aes.Create())
            {
                DeriveKeys(password, salt, out byte[] cryptKey, out byte[] authKey);
                aes.Key = cryptKey;
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(secret);
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);

                byte[] body = Concat(salt, aes.IV, cipher);
                using (var hmac = new HMACSHA256(authKey))
                    return Convert.ToBase64String(Concat(body, hmac.ComputeHash(body)));
            }
        }

        /// <summary>The text back; throws CryptographicException when the tag does not match.</summary>
        public static string SimpleDecryptWithPassword(string encryptedMessage, string password)
        {
            byte[] message = Convert.FromBase64String(encryptedMessage);
            using (var aes = Aes.Create())
            {
                int ivSize = aes.BlockSize / 8, tagSize = 32;
                if (message.Length < SaltSize + ivSize + tagSize)
                    throw new CryptographicException("Encrypted message is too short");
                byte[] salt = Slice(message, 0, SaltSize);
                DeriveKeys(password, salt, out byte[] cryptKey, out byte[] authKey);

                int bodyLength = message.Length - tagSize;
                byte[] tag;
                using (var hmac = new HMACSHA256(authKey))
                    tag = hmac.ComputeHash(message, 0, bodyLength);
                int difference = 0;
                for (int i = 0; i < tagSize; i++)
                    difference |= tag[i] ^ message[bodyLength + i];
                if (difference != 0)
                    throw new CryptographicException("Encrypted message was changed or the password is wrong");

                aes.Key = cryptKey;
                aes.IV = Slice(message, SaltSize, ivSize);
                using (var decryptor = aes.CreateDecryptor())
                {
                    int start = SaltSize + ivSize;
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(message, start, bodyLength - start));
                }
            }
        }

        private static void DeriveKeys(string password, byte[] salt, out byte[] cryptKey, out byte[] authKey)
        {
            using (var derive = new Rfc2898DeriveBytes(password, salt, Iterations))
            {
                cryptKey = derive.GetBytes(32);
                authKey = derive.GetBytes(32);
            }
        }

        private static byte[] Slice(byte[] source, int start, int length)
        {
            byte[] part = new byte[length];
            Buffer.BlockCopy(source, start, part, 0, length);
            return part;
        }

        private static byte[] Concat(params byte[][] parts)
        {
            int length = 0;
            foreach (byte[] part in parts) length += part.Length;
            byte[] all = new byte[length];
            int offset = 0;
            foreach (byte[] part in parts)
            {
                Buffer.BlockCopy(part, 0, all, offset, part.Length);
                offset += part.Length;
            }
            return all;
        }
    }
}
