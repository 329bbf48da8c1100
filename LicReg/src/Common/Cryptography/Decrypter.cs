/*
 * Unwraps a signed package: Decrypt splits a length-prefixed payload from a length-prefixed
 * signature, verifies the signature over the payload with the imported RSA key, then runs the
 * signature bytes through RC4 keyed with the same key blob and returns the output.
 */
using System;

using System.Security.Cryptography;

namespace Common.Cryptography
{
    public class Decrypter
    {
        private byte[] m_pubkey;
        private RSACryptoServiceProvider m_Provider;
        public Decrypter(byte[] KeyData)
        {
            m_pubkey = KeyData;
            m_Provider = new RSACryptoServiceProvider();
            m_Provider.ImportCspBlob(KeyData);
        }
        public byte[] Decrypt(byte[] src)
        {
            int pkey_len = System.BitConverter.ToInt32(src, 0);
            byte[] key2_buf = new byte[pkey_len];
            System.Array.Copy(src, 4, key2_buf, 0, pkey_len);

            int sig_len = System.BitConverter.ToInt32(src, pkey_len + 4);
            // Every byte must be accounted for: with pkey_len 16 and sig_len 128 the input must be
            // exactly 152 bytes, otherwise null is returned.
            if (pkey_len + sig_len + 8 != src.Length)
                return null;

            byte[] sig_buf = new byte[sig_len];
            System.Array.Copy(src, src.Length - sig_len, sig_buf, 0, sig_len);


            if (!m_Provider.VerifyData(sig_buf, new SHA1CryptoServiceProvider(), key2_buf))
                return null;

            // 復号処理
            byte[] dest_buf = new byte[sig_len];
            RC4 rc4 = new RC4();
            rc4.Init(m_pubkey);
            rc4.Encode(sig_buf, dest_buf);
            return dest_buf;
        }
    }
}
