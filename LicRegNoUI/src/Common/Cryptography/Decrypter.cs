/*
 * Checks a length-prefixed image against an RSA signature made with the imported key blob, then
 * RC4-decodes its payload using that same blob as the RC4 key. A null result means the layout or
 * the signature did not match.
 */
using System.Security.Cryptography;

namespace Common.Cryptography
{
    /// <summary>
    /// Decrypter
    /// </summary>
    public class Decrypter
    {
        private byte[] m_pubkey;
        private RSACryptoServiceProvider m_Provider;

        /// <summary>
        /// Ex: Decrypter d = new Decrypter(KeyData)
        /// </summary>
        /// <param name="KeyData"></param>
		public Decrypter(byte[] KeyData)
        {
            m_pubkey = KeyData;
            m_Provider = new RSACryptoServiceProvider();
            m_Provider.ImportCspBlob(KeyData);
        }


        /// <summary>
        /// Decrypt
        /// </summary>
        /// <param name="src">Image</param>
        /// <returns>Data</returns>
		public byte[] Decrypt(byte[] src)
		{
			// Layout is a 4-byte length, the hash1 bytes, a 4-byte length, then the sign bytes;
			// e.g. hash1_size 128 and sign_size 40 require src.Length 176.
			int hash1_size = System.BitConverter.ToInt32(src, 0);
			var hash1 = new byte[hash1_size];
			System.Array.Copy(src, 4, hash1, 0, hash1_size);

			int sign_size = System.BitConverter.ToInt32(src, hash1_size + 4);
			if (hash1_size + sign_size + 8 != src.Length)
				return null;

			var sign = new byte[sign_size];
			System.Array.Copy(src, src.Length - sign_size, sign, 0, sign_size);


			var sha1 = new SHA1CryptoServiceProvider();
			// hash1 is the signature over the sign bytes, checked with SHA-1, so only verified
			// bytes reach the RC4 step.
			if (!m_Provider.VerifyData(sign, sha1, hash1))
			{
				return null;
			}

            var dst = new byte[sign_size];
            RC4 rc4 = new RC4();
            // A new RC4 per call means each image decodes from the start of the keystream.
            rc4.Init(m_pubkey);
            rc4.Encode(sign, dst);
            return dst;
		}
	}
}
