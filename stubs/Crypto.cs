// Stand-in for the host's decryption of stored secrets: value is the Base64 of AES-128-ECB
// ciphertext with PKCS7 padding, key is 32 hex digits, and the UTF-8 plain text is returned.
using System;
using System.Security.Cryptography;
using System.Text;

namespace GeneXus.Encryption;

public static class Crypto
{
    public static string Decrypt64(string value, string key)
    {
        var keyBytes = new byte[key.Length / 2];
        for (int i = 0; i < keyBytes.Length; i++)
            keyBytes[i] = Convert.ToByte(key.Substring(i * 2, 2), 16);

        using var aes = Aes.Create();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = keyBytes;
        var cipher = Convert.FromBase64String(value);
        using var decryptor = aes.CreateDecryptor();
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
    }
}
