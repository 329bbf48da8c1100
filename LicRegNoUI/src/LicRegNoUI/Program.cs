/*
 * Registers the license file named by the first argument. Settings come from LicReg.dat beside the
 * executable, which is signed and encrypted with a key taken from the entry assembly's own public
 * key. Those settings name the RSA key blob that verifies the license. SaveLicense then trims
 * trailing zero padding, checks the signature, rejects ignored IDs and, for file storage, writes
 * the image protected with machine-scope DPAPI. Results and errors are reported through message
 * boxes.
 */
using Common.Cryptography;
using Common.Utility.License;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;

namespace LicRegNoUI
{
    class Program
    {
		const string Title = "LicRegNoUI";
		const string DatFile = @"\LicReg.dat";
		/// <summary>
		/// Created in LoadSetting from the CryptPath blob, so SaveLicense needs LoadSetting to have
		/// returned true first.
		/// </summary>
		LicenseFileReader m_LicReader;
		string m_CryptPath;
		string m_StorePath;
		string m_StoreRegistry;
		/// <summary>
		/// 0 for File, 1 for Registry; stays 0 when StoreType is absent or unrecognised.
		/// </summary>
		int m_StoreType;
		string m_Filter;
		string m_FilePath;

		static void Main(string[] args)
        {
			try
			{
				new Program(args);
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}


		/// <summary>
		/// IDs compared exactly against the license's ID string in SaveLicense.
		/// </summary>
		List<string> m_IgnoreList = new List<string>();
		List<string[]> m_SuccessCmdList = new List<string[]>();

		Program(string[] args)
		{
			if (args.Length == 0)
			{
				MessageBox.Show("Error No Argument. Set LicenseFile full path.", Title, MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			m_FilePath = args[0];
			if (LoadSetting() == false)
			{
				return;
			}

			SaveLicense();
		}

		bool LoadSetting()
		{
			var asm = Assembly.GetEntryAssembly();
			var dir = Path.GetDirectoryName(asm.Location) + @"\";
			Stream m;

			using (Stream stream = new FileStream(Path.GetDirectoryName(asm.Location) + DatFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				byte[] buf = new byte[stream.Length];
				stream.Read(buf, 0, buf.Length);

				var pub = asm.GetName().GetPublicKey();
				// The assembly public key has a 12-byte header before the CSP key blob, and
				// skipping it leaves the blob that Decrypter imports.
				var key = new byte[pub.Length - 12];
				Array.Copy(pub, 12, key, 0, key.Length);

				Decrypter dec = new Decrypter(key);
				var dst = dec.Decrypt(buf);
				if (dst == null)
				{
					MessageBox.Show("Error LoadSetting Unexcept", Title, MessageBoxButton.OK, MessageBoxImage.Hand);
					return false;
				}

				// The decoded bytes outlive the file stream, so they are wrapped here and disposed
				// after parsing.
				m = new MemoryStream(dst);
			}
			try
			{
				// Encoding is detected from a byte order mark. Lines starting with // are skipped,
				// as are lines without '='. The key ends at the first '=', so values may contain
				// '='.
				StreamReader sr = new StreamReader(m, true);
				string str;
				while ((str = sr.ReadLine()) != null)
				{
					if (str.IndexOf("//") != 0)
					{
						var idx = str.IndexOf('=');
						if (idx >= 0)
						{
							var key2 = str.Substring(0, idx);
							var val = str.Substring(idx + 1);
							switch (key2)
							{
								case "CryptPath": m_CryptPath = DecodePath(val); break;
								case "StoreType":
									switch (val)
									{
										case "File": m_StoreType = 0; break;
										case "Registry": m_StoreType = 1; break;
									}
									break;
								case "StorePath": m_StorePath = DecodePath(val); break;
								case "StoreRegistry": m_StoreRegistry = val; break;
								case "Filter": m_Filter = val; break;
								case "IgnoreID": m_IgnoreList.Add(val); break;
								case "SuccessCmd":
									// The first word becomes a file in the executable's directory,
									// e.g. "run.exe /q" gives dir + "run.exe" and "/q".
									var arr = val.Split(' ');
									if (arr.Length != 0)
									{
										arr[0] = dir + arr[0];
									}
									m_SuccessCmdList.Add(arr);
									break;
							}
						}
					}
				}
			}
			finally
			{
				m.Dispose();
			}

			m_LicReader = new LicenseFileReader();
			string err;
			// CryptPath must be set by the settings, since this blob verifies every license.
			if (m_LicReader.ImportBlob(m_CryptPath, out err) == false)
			{
				MessageBox.Show(err, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Expands a leading %Name% when Name matches an Environment.SpecialFolder, ignoring case,
		/// e.g. %MyDocuments%\a.lic becomes the documents folder plus \a.lic. An unknown name
		/// leaves the path unchanged, and a bare file name is placed in the executable's directory.
		/// </summary>
		private static string DecodePath(string path)
		{
			var idx = path.IndexOf('%');
			if (idx == 0)
			{
				var idx2 = path.IndexOf('%', 1);
				if (idx2 > 0)
				{
					idx++;
					var str = path.Substring(idx, idx2 - idx);
					foreach (var f in (Environment.SpecialFolder[])Enum.GetValues(typeof(Environment.SpecialFolder)))
					{
						if (string.Compare(f.ToString(), str, true) == 0)
						{
							return Environment.GetFolderPath(f) + path.Substring(idx2 + 1);
						}
					}
				}
				return path; 
			} 
			else if (Path.GetDirectoryName(path) == "")
			{
				return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\"
					+ path;
			}
			return path;
		}

		void SaveLicense()
		{
			string err;
			var Image = LicenseFileReader.GetImage(m_FilePath, out err);
			if (Image != null)
			{
				// Truncates just after the last zero byte whose predecessor is nonzero; e.g. bytes
				// ..41 00 00 00 become ..41 00, while an image ending in a single zero is kept as
				// is.
				for (int i = Image.Length - 1; i >= 0; i--)
				{
					if (Image[i] == 0)
					{
						if (i <= 0 || Image[i - 1] != 0)
						{
							if (i == Image.Length - 1)
								break;
							Array.Resize(ref Image, i+1);
							break;
						}
					}
				}				

				// A bad layout or signature gives null, and only the final "Fail Register" message
				// is shown.
				var data = m_LicReader.Check(Image, out err);
				if (data != null)
				{
					// A license without an ID entry throws here, and Main's handler shows the
					// exception message.
					var id = data.ReadString("ID");
					bool ignore = false;
					foreach (var i in m_IgnoreList)
					{
						if (i == id)
						{
							ignore = true;
							break;
						}
					}
					if (ignore)
					{
						MessageBox.Show("Ignore LicenseFile", Title, MessageBoxButton.OK, MessageBoxImage.Information);
						return;
					}

					switch (m_StoreType)
					{
						case 0: //File
							try
							{
								// The GUID supplies the 16 entropy bytes that GetImageProtected
								// reads back before the protected data.
								var guid = Guid.NewGuid();
								var Entropy = guid.ToByteArray();

								Directory.CreateDirectory(Path.GetDirectoryName(m_StorePath));
								Stream stream = new FileStream(m_StorePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
								try
								{
									// LocalMachine scope lets any account on this machine
									// unprotect the file, but not another machine.
									Image = ProtectedData.Protect(Image, Entropy, DataProtectionScope.LocalMachine);
									stream.Write(Entropy, 0, Entropy.Length);
									stream.Write(Image, 0, Image.Length);
								}
								finally
								{
									stream.Dispose();
								}
							}
							catch (Exception e)
							{
								MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Hand);
								return;
							}
							break;
					}
					MessageBox.Show("Success", Title, MessageBoxButton.OK, MessageBoxImage.Information);
					return;
				}
			}
			MessageBox.Show("Fail Register", Title, MessageBoxButton.OK, MessageBoxImage.Information);
		}
	}
}
