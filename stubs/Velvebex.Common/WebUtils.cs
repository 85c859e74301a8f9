// Stand-in for WebUtils of the maker's common library Velvebex.Common, which is not available here.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Velvebex.Common
{
    public static class WebUtils
    {
        private static readonly byte[] key = Encoding.ASCII.GetBytes("Velvebex-P2p-Key");

        /// <summary>AES of the UTF-8 text with a random IV, as upper-case hex: IV first, then the cipher text.</summary>
        public static string Encrypt(string text)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                var plain = Encoding.UTF8.GetBytes(text);
                using (var encryptor = aes.CreateEncryptor())
                {
                    var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    return BitConverter.ToString(aes.IV).Replace("-", "") + BitConverter.ToString(cipher).Replace("-", "");
                }
            }
        }

        /// <summary>Reverses Encrypt; throws on text that is not its output.</summary>
        public static string Decrypt(string hex)
        {
            if (hex.Length < 64 || hex.Length % 32 != 0)
                throw new FormatException("Not an encrypted text.");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                var iv = new byte[16];
                Array.Copy(bytes, iv, 16);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 16, bytes.Length - 16));
                }
            }
        }
    }
}
