/*
 * Lets a WPF application's string resources be overridden by a per-language text file placed
 * beside the executable, and writes the current strings out as such files. Run handles the
 * switches in argument order, so /LANG:, /TAB: and /MIX affect only a /MERGE or /EXTRACT that
 * comes after them. Each file line holds a key, then spaces or tabs, then a value escaped with \n,
 * \r and \\, and a line starting with ';' is a comment. Load parses these lines into sorted,
 * de-duplicated KeyValue lists, Patch writes them into the resource dictionary tree, and Extract
 * and Merge write aligned files back out.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Windows;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Common.Localize
{
	/*
	実行ファイルと同じフォルダのパターン（Assembly.GetEntryAssembly().Locationを基に生成）
	config_src.txt				// 現状のリソースから自動生成する
	config_ja-JP.marged.txt		// 現状のリソースとconfig_ja-JP.txtをマージして生成する。Escape形式で保存される
	config_ja-JP.txt			// リソースを上書きする形で適用する。commentは;で。
	config_ja.txt				// config_ja-JP.txtが読めない場合に使われる
	*/
	public class Localizer
	{
		/// <summary>
		/// Returns true when /EXTRACT, /MERGE or /SHOWLANG ran; otherwise it applies the language
		/// file for lang and returns false. Switch names are matched upper-cased, but the /LANG:
		/// value keeps its original case.
		/// </summary>
		public static bool Run( string[] Args ){
			CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
			string lang = ci.Name;
			int tab = 4;
			bool mix = false;
			bool ProcRun = false;
			foreach( var arg in Args ){
				var argU = arg.ToUpperInvariant();

				if( argU.IndexOf( "/LANG:" ) == 0 ){
					lang = arg.Substring(6);
				}else
				if( argU.IndexOf( "/TAB:" ) == 0 ){
					try{
						// A value that does not parse leaves tab at its previous value, and zero
						// or a negative number resets it to 4.
						tab = int.Parse( arg.Substring(5) );
						if( tab <= 0 ){ tab = 4; }
					}catch{
					}
				}else{
					switch( argU ){
					case "/EXTRACT":
						Extract( tab );
						ProcRun = true;
						break;
					case "/MIX":
						mix = true;
						break;
					case "/MERGE":
						Merge( lang, tab, mix );
						ProcRun = true;
						break;
					case "/SHOWLANG":
						MessageBox.Show( lang, System.IO.Path.GetFileName(Assembly.GetEntryAssembly().Location), MessageBoxButton.OK, MessageBoxImage.Asterisk );
						ProcRun = true;
						break;
					}
				}
			}

			if( !ProcRun ){ Localize( lang ); }

			return ProcRun;
		}

		private const string FileExt = ".txt";

		public static void Localize(){
			Localize( CultureInfo.CurrentCulture.Name );
		}

		/// <summary>
		/// The key runs from the first non-blank character to the next space or tab, and the rest
		/// of the line, trimmed and unescaped, is the value. A line with a key but no separator is
		/// skipped.
		/// </summary>
		private static void Load( Stream stream, List<KeyValue> list ){
			StreamReader reader = new StreamReader( stream, Encoding.UTF8 );
			string line;

			char[] spaces = { ' ', '\t' };

			int order = 0;

			while( (line = reader.ReadLine()) != null ){
				line = line.TrimStart(spaces);
				if( line.Length > 0 && line[0] != ';' ){
					int iSplit = line.IndexOfAny(spaces);
					if( iSplit > 0 ){
						KeyValue kv = new KeyValue();
						kv.Key = line.Substring(0, iSplit).Trim();
						if( kv.Key != "" ){
							++iSplit;
							kv.Value = Unescape( line.Substring( iSplit, line.Length-iSplit ).Trim() );
							kv.Order = order;
							++order;
							list.Add( kv );
						}
					}
				}
			}
			// Sorting groups equal keys. The backward walk keeps the entry that came first in the
			// file and carries it down to i-1. For example, "a x" with order 0 and "a y" with
			// order 2 leave one entry with value x.
			list.Sort();
			for( int i=list.Count-1; i > 0; --i ){
				KeyValue a = list[i];
				KeyValue b = list[i-1];
				if( a.Key == b.Key ){
					if( a.Order < b.Order ){ list[i-1] = a; }
					list.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Any failure to open or parse clears the list, including entries already read, and
		/// returns false.
		/// </summary>
		private static bool Load( string filename, List<KeyValue> patch_list ){
			try{
				Stream stream = new FileStream( filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
				try{
					Load( stream, patch_list );
					return true;
				}finally{
					stream.Dispose();
				}
			}
			catch{
				patch_list.Clear();
			}
			return false;
		}

		/// <summary>
		/// Only existing keys are replaced, and no new resource is ever added. A key missing at
		/// this level is searched in every merged dictionary, so each one that holds it is updated.
		/// </summary>
		private static void Patch( System.Windows.ResourceDictionary dictionary, string key, string value ){
			if( dictionary.Contains(key) ){
				dictionary[key] = value;
			}else{
				foreach( ResourceDictionary dic in dictionary.MergedDictionaries ){
					Patch( dic, key, value );
				}
			}
		}

		// 現在のリソースに対して、実行ファイルと同じフォルダにあるテキストファイルの内容を適用する
		private static void Localize( string Lang ){
			string[] langs;
			string filename = Assembly.GetEntryAssembly().Location;
			string prefix = Path.GetDirectoryName(filename) + @"\" + Path.GetFileNameWithoutExtension(filename) + "_";
			// For "ja-JP" the candidates are App_ja-JP.txt, then App_ja.txt. A name without a
			// dash, or with one at index 0, gives a single candidate.
			int dash = Lang.IndexOf('-');
			if( dash > 0 ){
				langs = new string[]{ prefix + Lang + FileExt, prefix + Lang.Substring( 0, dash ) + FileExt };
			}else{
				langs = new string[]{ prefix + Lang + FileExt };
			}

			List<KeyValue> patch_list = new List<KeyValue>();
			// The first file that loads wins. A failed Load leaves the list empty for the next
			// candidate.
			foreach( var s in langs ){
				if( Load( s, patch_list ) ){
					foreach( var kv in patch_list ){
						Patch( Application.Current.Resources, kv.Key, kv.Value );
					}
					break;
				}
			}
		}

		private class KeyValue : IComparable {
			public string	Key;
			public string	Value;
			public int		Order;
			/// <summary>
			/// Compares only Key, which is what lets Load sort and then drop duplicates.
			/// </summary>
			public int CompareTo( object obj ){ return Key.CompareTo( ((KeyValue)obj).Key ); }
			public override string ToString(){ return Key + " " + Value; }
		}

		private static void Write( StreamWriter writer, string key, string value, int TabWidth, int max ){
			writer.Write( key );
			// Pads with (max-len-1)/TabWidth+1 tabs. For example, max 24, TabWidth 4 and a key of
			// length 10 give 4 tabs, so the value starts at column 24.
			for( int left = (max-key.Length-1)/TabWidth; left >= 0; --left ){ writer.Write('\t'); }
			writer.WriteLine( Escape(value) );
		}

		// 現在のリソースと言語別のテキストファイルをマージする
		private static void Merge( string Lang, int TabWidth, bool mix ){
			ResourceDictionary dictionary = Application.Current.Resources;
			List<DictionaryEntry> original = new List<DictionaryEntry>();
			Extract( dictionary, original );
			original.Sort( CompareDictionaryEntry );

			string filename = Assembly.GetEntryAssembly().Location;
			string prefix = Path.GetDirectoryName(filename) + @"\" + Path.GetFileNameWithoutExtension(filename) + "_" + Lang;

			// The +1 leaves room for the ';' that /MIX puts before a key. With a longest key of 10
			// and TabWidth 4 this gives 12, so ";" plus 10 characters still gets one tab.
			int maxlen = ((GetMaxKeyLen( original )+1)/TabWidth+1)*TabWidth;

			List<KeyValue> kvs = new List<KeyValue>();
			// The merged file is recreated on each run and written with a UTF-8 byte order mark.
			using( Stream stream = new FileStream( prefix + ".marged.txt", FileMode.Create, FileAccess.Write, FileShare.Read ) )
			{
				StreamWriter writer = new StreamWriter( stream, new UTF8Encoding(true) );
				if( Load( prefix + FileExt, kvs ) ){
					// Walks the resources in sorted order and writes the file's value for each
					// key, or the resource value if the file lacks it. Keys that exist only in the
					// language file are dropped.
					for( int i=0; i < original.Count; ++i ){
						var kv = original[i];
						string key = (string)kv.Key;
						if( mix ){
							Write( writer, ";" + key, (string)original[i].Value, TabWidth, maxlen );
						}
						bool found = false;
						foreach( var t in kvs ){
							if( t.Key == key ){
								Write( writer, key, t.Value, TabWidth, maxlen );
								found = true;
								break;
							}
						}
						if( !found ){
							Write( writer, key, (string)original[i].Value, TabWidth, maxlen );
						}
					}
				}else{
					// Without a language file, the output is the resource values under the same
					// layout.
					for( int i=0; i < original.Count; ++i ){
						if( mix ) Write( writer, ";" + (string)original[i].Key, (string)original[i].Value, TabWidth, maxlen );
						Write( writer, (string)original[i].Key, (string)original[i].Value, TabWidth, maxlen );
					}
				}
				// The writer is not disposed, so without this flush its buffered text would never
				// reach the stream.
				writer.Flush();
			}
		}

		/// <summary>
		/// Collects only string values, depth-first through merged dictionaries, so a key defined
		/// at several levels appears once for each.
		/// </summary>
		private static void Extract( ResourceDictionary dictionary, List<DictionaryEntry> list ){
			foreach( DictionaryEntry entry in dictionary ){
				if( entry.Value is string ){
					list.Add( entry );
				}
			}
			foreach( var dic in dictionary.MergedDictionaries ){
				Extract( dic, list );
			}
		}

		private static int GetMaxKeyLen( List<DictionaryEntry> list ){
			int max = 0;
			foreach( DictionaryEntry kv in list ){
				if( max < ((string)kv.Key).Length ){ max = ((string)kv.Key).Length; }
			}
			return max;
		}

		/// <summary>
		/// Ignores case, so keys differing only in case sort next to each other.
		/// </summary>
		private static int CompareDictionaryEntry( DictionaryEntry a, DictionaryEntry b ){ return string.Compare((string)a.Key, (string)b.Key, true); }

		// 現在のリソースからconfig_src.txtへの抽出
		private static void Extract( int TabWidth ){
			ResourceDictionary dictionary = Application.Current.Resources;
			List<DictionaryEntry> list = new List<DictionaryEntry>();
			Extract( dictionary, list );
			list.Sort( CompareDictionaryEntry );

			string filename = Assembly.GetEntryAssembly().Location;
			string prefix = Path.GetDirectoryName(filename) + @"\" + Path.GetFileNameWithoutExtension(filename) + "_src.txt";

			// With a longest key of 10 and TabWidth 4 this gives 12, and that key gets one tab.
			int maxlen = ((GetMaxKeyLen( list )/TabWidth)+1)*TabWidth;

			using( Stream stream = new FileStream( prefix, FileMode.Create, FileAccess.Write, FileShare.Read ) )
			{
				StreamWriter writer = new StreamWriter( stream, new UTF8Encoding(true) );
				foreach( DictionaryEntry kv in list ){
					writer.Write( kv.Key );
					for( int left = (maxlen-((string)kv.Key).Length-1)/TabWidth; left >= 0; --left ){ writer.Write('\t'); }
					writer.WriteLine( Escape((string)kv.Value) );
				}
				writer.Flush();
			}
		}

		/// <summary>
		/// Only newline, carriage return and backslash are escaped, so a value stays on one line.
		/// </summary>
		public static string Escape( string text ){
			StringBuilder sb = new StringBuilder( text.Length * 2 );
			foreach( char c in text ){ 
				switch( c ){
				case '\n': sb.Append(@"\n"); break;
				case '\r': sb.Append(@"\r"); break;
				case '\\': sb.Append( @"\\" ); break;
				default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reverses Escape. An unknown sequence such as \t is kept as the two characters, and a
		/// trailing lone backslash is kept.
		/// </summary>
		public static string Unescape( string text ){
			StringBuilder sb = new StringBuilder( text.Length );
			bool escape = false;
			foreach( char c in text ){
				if( escape ){
					escape = false;
					switch( c ){
					case 'n': sb.Append('\n'); break;
					case 'r': sb.Append('\r'); break;
					case '\\': sb.Append( '\\' ); break;
					default: sb.Append('\\'); sb.Append(c); break;
					}
				}else{
					if( c == '\\' ){
						escape = true;
					}else{
						sb.Append(c);
					}
				}
			}
			if( escape ){ sb.Append('\\'); }
			return sb.ToString();
		}
	}
}
