using System;

namespace Common.Cryptography
{
    /// <summary>
    /// RC4 stream enc/dec
    /// </summary>
	internal class RC4
	{
		byte[] m_Key = new byte[256];
		byte[] m_OrgKey = new byte[256];
		byte m_KeyIndex0;
		byte m_KeyIndex1;
        /// <summary>
        /// Ex: var rc4 = new RC4();
        ///	rc4.Init(Key_Data);
        /// </summary>
        /// <param name="Key">Key Data</param>
		public void Init(byte[] Key)
		{
			int key_length = Key.Length;
			if (key_length <= 0 || 256 < key_length)
				throw new System.ApplicationException("Invalid key length");
			byte[] temp_key = new byte[256];		
			for (int i = 0; i < 256; i++)
			{
				m_Key[i] = (byte)i;
				temp_key[i] = (byte)Key[i % key_length];
			}
			byte j = 0;
			for (int i = 0; i < 256; i++)
			{
				j += (byte)(m_Key[i] + temp_key[i]);
				byte tmp = m_Key[i];
				m_Key[i] = m_Key[j];
				m_Key[j] = tmp;
			}
			for (int i = 0; i < 256; i++)
			{
				m_OrgKey[i] = m_Key[i];
			}
			m_KeyIndex0 = 0;
			m_KeyIndex1 = 0;

		}

		/// <summary>
		/// Key list reset
		/// </summary>
		public void Reset()
		{
			for (int i = 0; i < 256; i++)
			{
				m_Key[i] = m_OrgKey[i];
			}
			m_KeyIndex0 = 0;
			m_KeyIndex1 = 0;
		}

        /// <summary>
        /// Encode
        /// </summary>
        /// <param name="src">Input stream</param>
        /// <param name="dest">Out stream</param>
		public void Encode(byte[] src, byte[] dest)
		{
			if (src.Length != dest.Length)
				throw new System.ApplicationException("Invalid buf length");
			Encode(src, 0, dest, 0, dest.Length);
		}
        /// <summary>
        /// Encode
        /// </summary>
        /// <param name="src">Input stream</param>
        /// <param name="src_index">Input stream start index</param>
        /// <param name="dest">Out stream</param>
        /// <param name="dest_index">Out stream start index</param>
        /// <param name="count">Processing stream Length</param>
		public void Encode(byte[] src, int src_index, byte[] dest, int dest_index, int count)
		{
			byte i = m_KeyIndex0;
			byte j = m_KeyIndex1;
			for(int n = 0; n < count; n++)
			{
				i++;
				j += m_Key[i];
				byte tmp = m_Key[i];
				m_Key[i] = m_Key[j];
				m_Key[j] = tmp;
				tmp += m_Key[i];
				dest[dest_index + n] = (byte)(src[src_index + n] ^ m_Key[tmp]);
			}
			m_KeyIndex0 = i;
			m_KeyIndex1 = j;
		}
	}
}
