/*
 * Loads a key=value config, works out the installed version of a target file, fetches update
 * information from a URL and remembers the newest version seen. Init must run first: it fills the
 * URL, store path and packed current version that Check and Save use. Check downloads
 * whitespace-separated key/value lines into UpdateInfo, passes the Latest value to
 * DoVerCheckerNotify to set NeedNotify and NeedSave, and picks DownloadURL by culture. Save writes
 * LatestVersion to the store path for the next run to compare against.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Collections.Generic;

// パスが通ってない場合はアプリケーションのディレクトリ上に探しに行く

namespace UpdateChecker
{
	public class UpdateCheckerCore
	{
		private string m_AppName;
		public string AppName { get { return m_AppName; } }
		private string m_Title = "";
		public string Title { get { return m_Title; } }
		private string m_UpdaterName;
		public string UpdaterName { get { return m_UpdaterName; } }
		private string m_URL;
		private string m_StorePath;
		private string m_StoreRegistry;
		private long m_CurrentVersion;
		private bool m_NeedNotify;
		public bool NeedNotify { get { return m_NeedNotify; } }
		private bool m_NeedSave;
		public bool NeedSave { get { return m_NeedSave; } }
		private string m_LatestVersion = "";
		public string LatestVersion { get { return m_LatestVersion; } }
		private string m_DownloadURL;
		public string DownloadURL { get { return m_DownloadURL; } }
		private int m_SleepTime;
		public int SleepTime { get { return m_SleepTime; } }

		private Dictionary<string, string> m_UpdateInfo = new Dictionary<string, string>();
		public Dictionary<string, string> UpdateInfo { get { return m_UpdateInfo; } }

		/// <summary>
		/// Returns false on any read error, missing required key or unreadable target version; keys
		/// split at the first '=', so a value may itself contain '=', and unknown keys are ignored.
		/// </summary>
		public bool Init( string cfgfile ){
			string DllVerTarget = null;
			try{
				using( Stream stream = new FileStream( cfgfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) ){
					StreamReader reader = new StreamReader( stream, true );

					string line;
					while( (line = reader.ReadLine()) != null ){
						if( line.IndexOf( "//" ) == 0 ){ continue; }	// comment
						int iSplit = line.IndexOf('=');
						if( iSplit >= 0 ){
							string keyword = line.Substring( 0, iSplit );
							string value = line.Substring( iSplit+1 );
							switch( keyword ){
							case "AppName":			m_AppName = value; break;
							case "Title":			m_Title = value; break;
							case "UpdaterName":		m_UpdaterName = value; break;
							case "URL":				m_URL = value; break;
							case "StorePath":		m_StorePath = DecodePath(value); break;
							case "StoreRegistry":	m_StoreRegistry = value; break;
							case "Target":			DllVerTarget = DecodePath(value); break;
							case "SleepTime":		if( ! int.TryParse(value, out m_SleepTime) ){ m_SleepTime = 0; } break;
							case "DownloadURL":		if( m_DownloadURL == null ){ m_DownloadURL = value; } break;
							}
						}
					}
				}
			}
			catch{
				return false;
			}

			// このツールでは現状レジストリ使ってないので未実装
			if( m_AppName == null || m_UpdaterName == null || m_URL == null || (m_StorePath == null && m_StoreRegistry == null && DllVerTarget == null) ){
				return false;
			}

			// バージョン情報読み込み
			if( Path.GetDirectoryName(DllVerTarget) == "" ){	// exeと同じ場所
				DllVerTarget = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" + DllVerTarget;
			}
			if( ! System.IO.File.Exists( DllVerTarget ) ){
				// ファイルが存在しない場合は失敗とする
				return false;
			}

			string fileverstr;
			if( ! VersionReader.GetVersionInfo( DllVerTarget, out fileverstr ) ){ return false; }
			string[] vers = fileverstr.Split(new char[]{ '.', ',' });
			m_CurrentVersion = 0;
			long tmp;
			if( vers.Length > 0 && long.TryParse( vers[0], out tmp ) ){
				m_CurrentVersion |= tmp << 32;
			}
			if( vers.Length > 1 && long.TryParse( vers[1], out tmp ) ){
				m_CurrentVersion |= tmp << 16;
			}
			if( vers.Length > 3 && long.TryParse( vers[3], out tmp ) ){
				m_CurrentVersion |= tmp;
			}

			// The whole stored file becomes LatestVersion; if it is missing or unreadable,
			// LatestVersion stays "".
			if( m_StorePath != null ){
				// 前回読んだのから情報を得る（取れなくても気にしない）
				try{
					using( Stream stream = new FileStream( m_StorePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) ){
						StreamReader reader = new StreamReader( stream, true );
						m_LatestVersion = reader.ReadToEnd();
					}
				}catch{
				}
			}

			return true;
		}

		/// <summary>
		/// A leading %Name% matching an Environment.SpecialFolder name, case-insensitively, is
		/// replaced by that folder with the rest appended as is, e.g. "%MyDocuments%\a.txt"; an
		/// unknown name is returned unchanged, and a bare file name is placed beside the entry
		/// assembly.
		/// </summary>
		private static string DecodePath(string path){
			int iStart = path.IndexOf( '%' );
			if( iStart == 0 ){
				int iEnd = path.IndexOf( '%', 1 );
				if( iEnd > 0 ){
					iStart += 1;
					string key = path.Substring( iStart, iEnd-iStart );
					foreach( Environment.SpecialFolder sp in Enum.GetValues( typeof(Environment.SpecialFolder) ) ){
						if( string.Compare( sp.ToString(), key, true ) == 0 ){
							return Environment.GetFolderPath(sp) + path.Substring( iEnd+1 );
						}
					}
				}
				return path;
			}
			if( Path.GetDirectoryName(path) == "" ){
				return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" + path;
			}
			return path;
		}

		// サーバからアップデート情報を持ってくる
		public bool Check(){
			WebClient client = new WebClient();
			try{
				byte[] bytes = client.DownloadData( m_URL );
				StreamReader reader = new StreamReader( new MemoryStream( bytes ), true );

				string line;
				while( (line = reader.ReadLine()) != null ){
					// Each line splits at its first space or tab into keyword and trimmed value;
					// lines with neither are skipped.
					int iSplit = line.IndexOfAny(new char[]{' ', '\t'});
					if( iSplit >= 0 ){
						string keyword = line.Substring( 0, iSplit );
						++iSplit;
						string value = line.Substring( iSplit ).Trim();
						// A repeated keyword makes Add throw, so Check returns false; the same
						// happens if Check runs twice on one instance.
						m_UpdateInfo.Add( keyword, value );

						switch( keyword ){
						case "Latest": DoVerCheckerNotify(value); break;
						}
					}
				}

				System.Globalization.CultureInfo info = System.Globalization.CultureInfo.CurrentCulture;
				string lang_name = info.Name;
				int dash = lang_name.IndexOf('-');
				string[] lang_check;
				// For culture "ja-JP" this checks "DownloadURL_ja-JP" and then "DownloadURL_ja".
				if( dash > 0 ){
					lang_check = new string[]{ "DownloadURL_" + lang_name, "DownloadURL_" + lang_name.Substring( 0, dash ) };
				}else{
					lang_check = new string[]{ "DownloadURL_" + lang_name };
				}

				// A plain DownloadURL entry is taken but the scan goes on; the first matching
				// culture key returns at once and so overrides it.
				foreach( KeyValuePair<string, string> pair in m_UpdateInfo ){
					if( pair.Key == "DownloadURL" ){
						m_DownloadURL = pair.Value;
					}else{
						foreach( string locale in lang_check ){
							if( locale == pair.Key ){
								m_DownloadURL = pair.Value;
								return true;
							}
						}
					}
				}

				return true;
			}
			catch{
				return false;
			}
			finally
			{
				client.Dispose();
			}
		}

		private void DoVerCheckerNotify( string verstr ){
			if( verstr != null && m_LatestVersion != verstr ){
				// バージョン情報として正しい場合のみ
				string[] vers = verstr.Split('.');
				if( vers.Length == 3 ){
					int iMajor, iMinor, iRevis;
					if( int.TryParse( vers[0], out iMajor ) && int.TryParse( vers[1], out iMinor ) && int.TryParse( vers[2], out iRevis ) ){
						long lVersion = ((long)iMajor << 32) | ((long)iMinor << 16) | (uint)iRevis;
						if( lVersion > m_CurrentVersion ){
							if( m_LatestVersion != "" ){
								string[] olds = m_LatestVersion.Split('.');
								if( olds.Length == 3 ){
									if( int.TryParse( olds[0], out iMajor ) && int.TryParse( olds[1], out iMinor ) && int.TryParse( olds[2], out iRevis ) ){
										long lOld = ((long)iMajor << 32) | ((long)iMinor << 16) | (uint)iRevis;
										if( lVersion > lOld ){
											m_NeedNotify = true;
										}
									}else{
										m_NeedNotify = true;
									}
								}else{
									m_NeedNotify = true;
								}
							}else{
								m_NeedNotify = true;
							}
						}
					}else{
						m_NeedNotify = true;
					}
				}else{
					m_NeedNotify = true;
				}
				m_LatestVersion = verstr;
				m_NeedSave = true;
			}
		}

		// 前回読んだのを保存する
		public void Save(){
			// FileMode.Create truncates the old file; errors are ignored, and nothing is written
			// when no store path was configured.
			if( m_StorePath != null ){
				try{
					using( Stream stream = new FileStream( m_StorePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite ) ){
						byte[] bytes = System.Text.Encoding.UTF8.GetBytes(m_LatestVersion);
						stream.Write( bytes, 0, bytes.Length );
					}
				}catch{
				}
			}
		}
	}
}
