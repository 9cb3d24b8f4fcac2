// Stand-in for Chilkat's Crypt2: AES-ECB string encryption with hex encoding, the one set-up
// that MiroRio uses, over System.Security.Cryptography.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Chilkat
{
    public class Crypt2
    {
        private byte[] mKey = new byte[0];

        /// <summary>
        /// This stub never reads these properties or SetEncodedKey's encoding argument. It always
        /// uses AES-ECB, PKCS7 padding and hex, unlike Chilkat, which follows each setting.
        /// </summary>
        public string CryptAlgorithm { get; set; } = "aes";
        public string CipherMode { get; set; } = "ecb";
        public int KeyLength { get; set; } = 128;
        public int PaddingScheme { get; set; }
        public string EncodingMode { get; set; } = "hex";

        /// <summary>
        /// A key shorter than KeyLength bits is padded with zero bytes, a longer one cut.
        /// </summary>
        public void SetEncodedKey(string keyStr, string encoding)
        {
            mKey = Decode(keyStr, encoding);
        }

        public string EncryptStringENC(string str)
        {
            using (ICryptoTransform t = CreateAes().CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(str);
                return Encode(t.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public string DecryptStringENC(string str)
        {
            using (ICryptoTransform t = CreateAes().CreateDecryptor())
            {
                byte[] data = Decode(str, EncodingMode);
                return Encoding.UTF8.GetString(t.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private Aes CreateAes()
        {
            Aes aes = Aes.Create();
            aes.Mode = System.Security.Cryptography.CipherMode.ECB;
            aes.Padding = PaddingMode.PKCS7;
            byte[] key = new byte[KeyLength / 8];
            Array.Copy(mKey, key, Math.Min(mKey.Length, key.Length));
            aes.Key = key;
            return aes;
        }

        private string Encode(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        private static byte[] Decode(string str, string encoding)
        {
            byte[] data = new byte[str.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(str.Substring(i * 2, 2), 16);
            return data;
        }
    }
}
