using System;
using System.IO;
using System.Security.Cryptography;

namespace Common.Utility.License
{
    /// <summary>
    /// Read for LicenseData
    /// </summary>
    public class LicenseFileReader
    {
        private const string ErrMsg = "Invalid Image";
		private RSACryptoServiceProvider m_Provider;
		private byte[] m_PubHash;

		/// <summary>
		/// PublicKey Hash
		/// </summary>
		public byte[] PubHash { get { return m_PubHash; } }

		private byte[] _Check(byte[] Image, out string err)
		{
			if (m_PubHash.Length + 8 > Image.Length)
			{
				err = ErrMsg;
				return null;
			}

			bool ret1;
			this.SamePubHash(Image, 0, m_PubHash.Length, out ret1);
			bool ret2;
			this.SamePubHash(Image, 1, m_PubHash.Length, out ret2);
			bool ret3;
			this.SamePubHash(Image, 0, 0, out ret3);
			if (ret1 == false || ret2 == true || ret3 == true)
			{
				err = ErrMsg;
				return null;
			}

			int offset = m_PubHash.Length;
			int hash1_size = BitConverter.ToInt32(Image, offset);
			offset += 4;
			int sign_size = BitConverter.ToInt32(Image, offset + hash1_size);
			if (m_PubHash.Length + hash1_size + sign_size + 8 != Image.Length)
			{
				err = ErrMsg;
				return null;
			}
			byte[] hash1 = new byte[hash1_size];
			Array.Copy(Image, offset, hash1, 0, hash1_size);
			offset += hash1_size + 4;
			byte[] sign = new byte[sign_size];
			Array.Copy(Image, offset, sign, 0, sign_size);

			if (m_Provider.VerifyData(sign, new SHA1CryptoServiceProvider(), hash1))
			{
				err = "";
				return sign;
			}
			else
			{
				err = ErrMsg;
				return null;
			}
		}

		/// <summary>
		/// Read from File 
		/// </summary>
		/// <param name="File">File path</param>
		/// <param name="err">If error returns an error message. No error is String.Empty.</param>
		/// <returns>Reading image</returns>
		public static byte[] GetImage(string File, out string err)
		{
			try
			{
				Stream stream = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				try
				{
					byte[] buf = new byte[stream.Length];
					stream.Read(buf, 0, buf.Length);
					err = "";
					return buf;
				}
				finally
				{
					stream.Dispose();
				}
			}
			catch (Exception e)
			{
				err = e.Message;
				return null;
			}
		}

		/// <summary>
		/// Read from protected File: 16 bytes entropy followed by the protected data
		/// </summary>
		/// <param name="File">File path</param>
		/// <param name="err">If error returns an error message. No error is String.Empty.</param>
		/// <returns>Reading image</returns>
		public static byte[] GetImageProtected(string File, out string err)
		{
			try
			{
				Stream stream = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				try
				{
					if (stream.Length >= 16)
					{
						byte[] Entropy = new byte[16];
						byte[] buf = new byte[stream.Length - 16];
						stream.Read(Entropy, 0, Entropy.Length);
						stream.Read(buf, 0, buf.Length);
						err = "";
						return ProtectedData.Unprotect(buf, Entropy, DataProtectionScope.LocalMachine);
					}
					else
					{
						err = "";
						return null;
					}
				}
				finally
				{
					stream.Dispose();
				}
			}
			catch (Exception e)
			{
				err = e.Message;
				return null;
			}
		}
		/// <summary>
		/// Import PublicKey
		/// </summary>
		/// <param name="File">File path</param>
		/// <param name="err">If error returns an error message. No error is String.Empty.</param>
		/// <returns>Processing successful Return:True</returns>
		public bool ImportBlob(string File, out string err)
		{
			byte[] buf = GetImage(File, out err);
			return buf != null && ImportBlob(buf, out err);
		}
		/// <summary>
		/// Import PublicKey
		/// </summary>
		/// <param name="Image">Import Image</param>
		/// <param name="err">If error returns an error message. No error is String.Empty.</param>
		/// <returns>Processing successful Return:True</returns>
		public bool ImportBlob(byte[] Image, out string err)
		{
			m_Provider = new RSACryptoServiceProvider();
			try
			{
				m_Provider.ImportCspBlob(Image);
				var sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
				m_PubHash = sha1.ComputeHash(Image);
                err = "";
				return true;
			}
			catch (System.Exception e)
			{
				err = e.Message;
				return false;
			}
		}
		/// <summary>
		/// The PublicKey Hash value that is loaded when 
        /// executed, Compare equals the Image PublicKey Hash.
        /// And certify that it is Signature.
		/// </summary>
		/// <param name="Image">Target Image</param>
		/// <param name="offset">Starting offset</param>
		/// <param name="size">Length</param>
		/// <param name="ret">True:Compare equals or False</param>
		public void SamePubHash(byte[] Image, int offset, int size, out bool ret)
		{
			if (m_PubHash.Length != size)
			{
				ret = false;
			}
			else
			{
				for (int i = 0; i < size; i++)
				{
					if (m_PubHash[i] != Image[offset + i])
					{
						ret = false;
						return;
					}
				}
				ret = true;
			}
		}

        /// <summary>
        /// Read LicenseData At File
        /// </summary>
        /// <param name="File">Image Path</param>
        /// <param name="err">If error returns an error message. No error is String.Empty.</param>
        /// <returns>Data LicenseData</returns>
		public LicenseData Check(string File, out string err)
		{
			byte[] Image = GetImage(File, out err);
			return Image != null ? Check(Image, out err) : null;
		}

		/// <summary>
		/// Read LicenseData At File Protected
        /// <para>16 bytes entropy followed by the protected data</para>
        /// </summary>
		/// <param name="File">Image Path</param>
		/// <param name="err">If error returns an error message. No error is String.Empty.</param>
		/// <returns>Data LicenseData</returns>
		public LicenseData CheckProtected(string File, out string err)
		{
			byte[] Image = GetImageProtected(File, out err);
			return Image != null ? Check(Image, out err) : null;
		}

        /// <summary>
        /// Signature and Read LicenseData
        /// </summary>
        /// <param name="Image">Check Image</param>
        /// <param name="err">If error returns an error message. No error is String.Empty.</param>
        /// <returns>Data LicenseData</returns>
		public LicenseData Check(byte[] Image, out string err)
		{
			byte[] data = this._Check(Image, out err);
			return data != null ? new LicenseData(data) : null;
		}

        /// <summary>
        /// Only signature
        /// </summary>
        /// <param name="File">Read Image Path</param>
        /// <param name="err">If error returns an error message. No error is String.Empty.</param>
        /// <returns>Only Return</returns>
		public bool CheckOnly(string File, out string err)
		{
			byte[] Image = GetImage(File, out err);

			return Image != null && CheckOnly(Image, out err);
		}

        /// <summary>
        /// Only signature
        /// </summary>
        /// <param name="Image">Check Image</param>
        /// <param name="err">If error returns an error message. No error is String.Empty.</param>
        /// <returns>Only Return</returns>
		public bool CheckOnly(byte[] Image, out string err)
		{
			return this._Check(Image, out err) != null;
		}


	}
}
