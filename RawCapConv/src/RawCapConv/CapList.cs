/*
 * Reads and rewrites a shared text file of capture file paths. Each public call holds a
 * machine-wide named mutex, so other processes using the same name are serialized. Add and Remove
 * load the current lines with the private parser, change the list in memory, then truncate the
 * file and write it back as UTF-16 with a byte order mark. The parser accepts UTF-16 LE or BE,
 * UTF-8 with a BOM, or the system default code page without one.
 */
namespace RawCapConv {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using System.Threading;

	/// <summary>
	/// dxtoryの.cap一時ファイルのリスト(caplist.txt)を読むためのクラス
	/// </summary>
	public class CapList {
		public const string MutexName = "DxtoryCaptureList_Mutex";
		public const string CapListFileName = "caplist.txt";

		/// <summary>リストにファイルを追加</summary>
		public static void Add(string Filename, params string[] files) {
			Mutex g_Mutex = new Mutex(false, CapList.MutexName);
			g_Mutex.WaitOne();

			try {
				using (Stream stream = new FileStream(Filename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)) {
					List<string> list = CapList.GetCaptureList(stream);
					foreach (string s in files) {
						// The check runs against the growing list, so duplicates inside files are
						// also added only once.
						if (list.IndexOf(s) < 0) {
							list.Add(s);
						}
					}

					stream.SetLength(0);
					byte[] preamble = System.Text.Encoding.Unicode.GetPreamble();
					// The BOM is written by hand first. Because the stream position is then past
					// zero, the StreamWriter does not emit a second one.
					stream.Write(preamble, 0, preamble.Length);
					StreamWriter sw = new StreamWriter(stream, Encoding.Unicode);
					foreach (string s in list) {
						sw.WriteLine(s);
					}
					// The writer is not disposed, so this Flush is what pushes the text out before
					// the stream closes.
					sw.Flush();
				}
			} finally {
				g_Mutex.ReleaseMutex();
				g_Mutex.Dispose();
			}
		}

		/// <summary>リストからファイルを削除</summary>
		public static void Remove(string Filename, params string[] files) {
			Mutex g_Mutex = new Mutex(false, CapList.MutexName);
			g_Mutex.WaitOne();

			try {
				// Without a list (or its folder) there is nothing to remove.
				if (!File.Exists(Filename)) {
					return;
				}
				using (Stream stream = new FileStream(Filename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)) {
					List<string> list = CapList.GetCaptureList(stream);
					foreach (string s in files) {
						// List.Remove drops only the first matching line, so a path listed twice
						// keeps one entry.
						list.Remove(s);
					}

					stream.SetLength(0);
					byte[] preamble = System.Text.Encoding.Unicode.GetPreamble();
					stream.Write(preamble, 0, preamble.Length);
					StreamWriter sw = new StreamWriter(stream, Encoding.Unicode);
					foreach (string s in list) {
						sw.WriteLine(s);
					}
					sw.Flush();
				}
			} finally {
				g_Mutex.ReleaseMutex();
				g_Mutex.Dispose();
			}
		}

		/// <summary>リストを取得</summary>
		public static string[] GetCaptureList(string Filename) {
			Mutex g_Mutex = new Mutex(false, CapList.MutexName);
			g_Mutex.WaitOne();

			try {
				Stream stream;
				try {
					stream = new FileStream(Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				} catch {
					// A file that is missing or cannot be opened reads as an empty list.
					return new string[] { };
				}
				using (stream) {
					return CapList.GetCaptureList(stream).ToArray();
				}
			} finally {
				g_Mutex.ReleaseMutex();
				g_Mutex.Dispose();
			}
		}

		private static List<string> GetCaptureList(Stream stream) {
			byte[] data = new byte[stream.Length];
			// dataLength, not stream.Length, bounds all decoding below. An empty file yields an
			// empty list.
			int dataLength = stream.Read(data, 0, data.Length);

			int dataPos; Encoding enc;
			if ((dataLength >= 2) && (data[0] == 0xff) && (data[1] == 0xfe)) {
				dataPos = 2;
				enc = Encoding.Unicode;
			} else if ((dataLength >= 2) && (data[0] == 0xfe) && (data[1] == 0xff)) {
				dataPos = 2;
				enc = Encoding.BigEndianUnicode;
			} else if ((dataLength >= 3) && (data[0] == 0xef) && (data[1] == 0xbb) && (data[2] == 0xbf)) {
				dataPos = 3;
				enc = Encoding.UTF8;
			} else {
				dataPos = 0;
				enc = Encoding.Default;
			}

			List<string> result = new List<string>();
			StringReader sr = new StringReader(enc.GetString(data, dataPos, dataLength - dataPos));
			string line;
			// ReadLine splits on CR, LF or CRLF, and a trailing newline adds no empty entry.
			while ((line = sr.ReadLine()) != null) {
				result.Add(line);
			}
			return result;
		}
	}
}
