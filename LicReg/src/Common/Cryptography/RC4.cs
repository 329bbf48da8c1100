/*
 * Stream cipher: Init scrambles a 256-entry permutation from the key and saves a copy for Reset,
 * and Encode then XORs each input byte with the next keystream byte. The stream position carries
 * over between Encode calls, so running the same bytes again from the same start restores them.
 */
using System;

namespace Common.Cryptography
{
    internal class RC4
    {

        byte[] m_Key = new byte[256];
        byte[] m_OrgKey = new byte[256];
        byte m_KeyIndex0;
        byte m_KeyIndex1;

        public void Init(byte[] Key)
        {
            int key_legth = Key.Length;
            if (key_legth <= 0 || key_legth > 256)
                throw (new System.ApplicationException("Invalid key length"));

            byte[] org_key = new byte[256];

            for (int i = 0; i < 256; i++)
            {
                m_Key[i] = (byte)i;
                // Repeats the key cyclically to fill 256 slots, so with a 5-byte key slot 7 gets
                // Key[2].
                org_key[i] = Key[i % key_legth];
            }

            byte j = 0;
            for (int i = 0; i < 256; i++)
            {
                j += (byte)((m_Key[i] + org_key[i]) & 255);
                byte temp = m_Key[i];
                m_Key[i] = m_Key[j];
                m_Key[j] = temp;
            }

            for (int i = 0; i < 256; i++)
            {
                // Snapshot of the scrambled table lets Reset restart the keystream without
                // rerunning the key schedule.
                m_OrgKey[i] = m_Key[i];
            }

            m_KeyIndex0 = 0;
            m_KeyIndex1 = 0;
        }
        public void Reset()
        {
            for (int i = 0; i < 256; i++)
            {
                m_Key[i] = m_OrgKey[i];
            }

            m_KeyIndex0 = 0;
            m_KeyIndex1 = 0;
        }
        public void Encode(byte[] src, byte[] dest)
        {
            if (src.Length != dest.Length)
                throw (new System.ApplicationException("Invalid buf length"));
            Encode(src, 0, dest, 0, dest.Length);
        }
        public void Encode(byte[] src, int src_index, byte[] dest, int dest_index, int count)
        {
            // Local copies are written back after the loop, so the next call continues where this
            // one stopped.
            byte key_index0 = m_KeyIndex0;
            byte key_index1 = m_KeyIndex1;

            for (int i = 0; i < count; i++)
            {
                key_index0++;
                key_index1 += m_Key[key_index0];

                byte temp = m_Key[key_index0];
                m_Key[key_index0] = m_Key[key_index1];
                m_Key[key_index1] = temp;

                // Byte addition wraps modulo 256, so the sum of the two swapped entries always
                // indexes the table.
                temp += m_Key[key_index0];

                dest[dest_index + i] = (byte)(src[src_index + i] ^ m_Key[temp]);
            }

            m_KeyIndex0 = key_index0;
            m_KeyIndex1 = key_index1;
        }
    }
}
