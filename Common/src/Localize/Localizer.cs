/*
 * Loads per-language text files of key/value lines and writes their values over matching string
 * resources in the WPF application's resource dictionaries. It also offers command-line modes that
 * dump those resources to a file or merge them with an existing translation. Run reads the
 * arguments in order, and the action switches run as soon as they are met. When no action ran, Run
 * calls Localize, which picks the first language file that opens, parses it with Load and pushes
 * each entry into the resources with Patch. Extract and Merge walk the same dictionaries, sort the
 * string entries by key and write lines Load can read back, with Escape and Unescape keeping
 * multi-line values on one line.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Globalization;

namespace Common.Localize
{
    public class Localizer
    {
        /// <summary>
        /// One parsed line of a language file: Key and Value come from the text, and Order is the
        /// position among accepted lines, used after sorting to keep the earliest of several lines
        /// with the same key.
        /// </summary>
        private class KeyValue:IComparable
        {
            public string Key;
            public string Value; 
            public int Order;

            /// <summary>
            /// Orders by Key with culture-sensitive string comparison so List.Sort puts equal keys
            /// next to each other; the cast throws if obj is not a KeyValue.
            /// </summary>
            public int CompareTo(object obj)
            {
                return Key.CompareTo(((KeyValue)obj).Key);
            }

            public override string ToString()
            {
                return Key + " " + Value;
            }
        }

        private const string FileExt = ".txt";

        /// <summary>
        /// Set by Localize before any file is read, so it holds the requested language even when no
        /// matching file was found.
        /// </summary>
        private static string g_CurrentLang;

        /// <summary>
        /// 現在割り当てられている言語
        /// </summary>
        public static string CurrentLang
        {
            get
            {
                return g_CurrentLang;
            }
        }

        /// <summary>
        /// 多言語リソースを利用するコマンドライン処理
        /// </summary>
        /// <param name="Args"></param>
        /// <returns></returns>
        public static bool Run(string[] Args)
        {
            // Switches are handled left to right, and /EXTRACT, /MERGE and /SHOWLANG act the
            // moment they are met, so /LANG:, /TAB: and /MIX affect only actions after them;
            // "/MERGE /LANG:fr" merges the OS culture, not fr. Returns true if any action ran, and
            // the resources are then left unlocalized; unknown arguments are ignored.
            CultureInfo ci = CultureInfo.CurrentCulture;
            string Lang = ci.Name;

            int TabWidth = 4;
            bool mix = false;
            bool exec = false;

            foreach (string arg in Args)
            {
                // Matching uses the upper-cased copy so switches are case-insensitive, while
                // values are cut from the original arg so a language name keeps its case.
                string s = arg.ToUpperInvariant();
                if (s.IndexOf("/LANG:") == 0)
                {
                    Lang = arg.Substring(6);
                }
                else if (s.IndexOf("/TAB:") == 0)
                {
                    try
                    {
                        // A value that fails to parse or overflows leaves the previous width; zero
                        // or a negative number resets it to 4.
                        TabWidth = int.Parse(arg.Substring(5));
                        if (TabWidth <= 0)
                        {
                            TabWidth = 4;
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    switch (s)
                    {
                        case "/EXTRACT":
                            Extract(TabWidth);
                            exec = true;
                            break;
                        case "/MIX":
                            mix = true;
                            break;
                        case "/MERGE":
                            Merge(Lang, TabWidth, mix);
                            exec = true;
                            break;
                        case "/SHOWLANG":
                            MessageBox.Show(
                                Lang, 
                                Path.GetFileName(Assembly.GetEntryAssembly().Location),
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            exec = true;
                            break;
                    }
                }
            }

            if (!exec)
            {
                Localize(Lang);
            }

            return exec;
        }

        /// <summary>
        /// OSのデフォルト言語で多言語リソースを割り当てる
        /// </summary>
        public static void Localize()
        {
            Localize(CultureInfo.CurrentCulture.Name);
        }

        /// <summary>
        /// Reads UTF-8 lines; a line whose first non-blank character is ';' is a comment, otherwise
        /// the text up to the first space or tab is the key and the trimmed, unescaped rest is the
        /// value. A line with a key but no delimiter is skipped. Entries are appended to list,
        /// which is then sorted and stripped of repeated keys.
        /// </summary>
        private static void Load(Stream stream, List<KeyValue> list)
        {
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            string Text;
            char[] dlm = new char[] { ' ', '\t' };
            int i = 0;
            while ((Text = reader.ReadLine()) != null)
            {
                Text = Text.TrimStart(dlm);
                if (Text.Length > 0 && Text[0] != ';')
                {
                    int p = Text.IndexOfAny(dlm);
                    if (p > 0)
                    {
                        KeyValue kv = new KeyValue();
                        kv.Key = Text.Substring(0, p).Trim();
                        if (kv.Key != "")
                        {
                            p++;
                            // Trimming happens before unescaping, so leading or trailing spaces in
                            // a value cannot be kept, while an escaped \n at either end survives
                            // because it is still two visible characters when trimmed.
                            kv.Value = Unescape(Text.Substring(p, Text.Length - p).Trim());
                            kv.Order = i;
                            i++;
                            list.Add(kv);
                        }
                    }
                }
            }
            // List.Sort is not stable, so Order decides which duplicate wins: walking from the
            // end, each equal pair keeps the lower Order in slot j-1 and drops slot j, so of three
            // lines with one key the first in the file remains.
            list.Sort();
            for (int j = list.Count - 1; j > 0; j--)
            {
                KeyValue kv1 = list[j];
                KeyValue kv2 = list[j - 1];
                if (kv1.Key == kv2.Key)
                {
                    if (kv1.Order < kv2.Order)
                    {
                        list[j - 1] = kv1;
                    }
                    list.RemoveAt(j);
                }
            }
        }

        /// <summary>
        /// Opens the file for reading while still letting others write it, and returns false on any
        /// failure, a missing file included; the list is cleared then so no half-read entries reach
        /// the caller's next attempt.
        /// </summary>
        private static bool Load(string filename, List<KeyValue> patch_list)
        {
            try
            {
                Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                try
                {
                    Load(stream, patch_list);
                    return true; 
                }
                finally
                {
                    stream.Dispose();
                }
            }
            catch
            {
                patch_list.Clear();
            }
            return false;
        }


        /// <summary>
        /// Changes only keys that already exist: if this dictionary holds the key only that entry
        /// changes, otherwise every merged dictionary is searched recursively, so a key in several
        /// sibling merged dictionaries is set in each. Keys found nowhere are ignored, never added.
        /// </summary>
        private static void Patch(ResourceDictionary dictionary,string key ,string value)
        {
            if (dictionary.Contains(key))
            {
                dictionary[key]= value;
            }
            else
            {
                foreach (ResourceDictionary ResDic in dictionary.MergedDictionaries)
                {
                    Patch(ResDic, key, value);
                }
            }
        }

        /// <summary>
        /// Looks for &lt;exe folder&gt;\&lt;exe name&gt;_&lt;Lang&gt;.txt and, for a culture with a
        /// region, falls back to the neutral language: "en-US" tries ..._en-US.txt, then
        /// ..._en.txt. Only the first file that opens is applied; the neutral file does not fill
        /// gaps in the regional one.
        /// </summary>
        private static void Localize(string Lang)
        {
            g_CurrentLang = Lang;

            string[] filenames;

            string Path = Assembly.GetEntryAssembly().Location;
            string packName = System.IO.Path.GetDirectoryName(Path) + @"\" + System.IO.Path.GetFileNameWithoutExtension(Path) + "_";

            // A name without '-', or an empty one, gets only the exact-name candidate.
            int p = Lang.IndexOf('-');

            if ( p > 0 )
            {
                filenames = new string[]{
                    packName + Lang + FileExt,
                    packName + Lang.Substring(0, p) + FileExt,
                    };
            }
            else
            {
                filenames = new string[]{
                    packName + Lang + FileExt,
                    };
            }

            List<KeyValue> patch_list = new List<KeyValue>();
            foreach( string filename in filenames)
            {
                if (Load(filename, patch_list))
                {
                    foreach (KeyValue tkv in patch_list)
                    {
                        Patch(Application.Current.Resources, tkv.Key, tkv.Value);
                    }
                    // Stops after the first file that loaded; a failed Load has already cleared
                    // patch_list for the next candidate.
                    break;
                }
            }
       }

        /// <summary>
        /// Writes the key, tab padding and the escaped value; since max exceeds every key length at
        /// least one tab is written, which Load needs as separator. With TabWidth 4 and max 8, key
        /// "abc" gives i = (8-3-1)/4 = 1, the loop writes two tabs and the value starts at column
        /// 8.
        /// </summary>
        private static void Write(StreamWriter writer, string key, string value, int TabWidth, int max)
        {
            writer.Write(key);
            int i = ((max - key.Length - 1) / TabWidth);
            while( i>=0 )
            {
                i--;
                writer.Write('\t');
            }

            writer.WriteLine(Escape(value));
        }

        /// <summary>
        /// 多言語化テキストファイルをマージする
        /// </summary>
        /// <param name="Lang"></param>
        /// <param name="TabWidth"></param>
        /// <param name="mix"></param>
        private static void Merge(string Lang, int TabWidth, bool mix)
        {
            // Produces <exe>_<Lang>.marged.txt: every string resource key in case-insensitive
            // order, with the value from <exe>_<Lang>.txt when that file has the key and the
            // current resource value otherwise. Keys present only in the translation file are not
            // written. With mix, each key is preceded by a ';' comment line holding the current
            // resource value, which Load skips.
            ResourceDictionary rd= Application.Current.Resources;

            List<DictionaryEntry> list = new List<DictionaryEntry>();
            Extract(rd, list);

            list.Sort(CompareDictionaryEntry);


            string Path = Assembly.GetEntryAssembly().Location;
            string srcFilename = System.IO.Path.GetDirectoryName(Path) + @"\" + System.IO.Path.GetFileNameWithoutExtension(Path) + "_" + Lang;

            // The +1 leaves room for the ';' that mix prepends: longest key 8 with TabWidth 4
            // gives ((8+1)/4+1)*4 = 12, so ';' plus 8 characters is still followed by a tab.
            int MaxWidth = ((GetMaxKeyLen(list) +1) / TabWidth  +1) * TabWidth;


            

            List<KeyValue> Translate = new List<KeyValue>();
            // FileMode.Create overwrites an earlier merge output; the translation file itself is
            // only read.
            Stream stream = new FileStream(srcFilename+".marged.txt", FileMode.Create, FileAccess.Write, FileShare.Read);

            try
            {
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(true));
                // When the translation file is missing or unreadable, the else branch writes the
                // resource values unchanged.
                if (Load(srcFilename + FileExt, Translate))
                {
                    for (int j = 0; j < list.Count; j++)
                    {
                        DictionaryEntry In = list[j];
                        string key = (string)In.Key;
                        if( mix )
                        {
                            Write( writer, ";" + key, (string)list[j].Value, TabWidth, MaxWidth );
                        }

                        bool found = false;
                        // Linear scan per key; after Load, Translate holds at most one entry per
                        // key, so the first match is the only one.
                        foreach (KeyValue kv in Translate)
                        {
                            if (kv.Key == key)
                            {
                                Write(writer, key, kv.Value, TabWidth, MaxWidth);
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            Write(writer, key, (string)list[j].Value, TabWidth, MaxWidth);
                        }
                    }
                }
                else
                {
                    for (int j = 0; j < list.Count; j++)
                    {
                        if (mix)
                        {
                            Write(writer, ";" + (string)list[j].Key, (string)list[j].Value, TabWidth, MaxWidth);
                        }
                        Write(writer, (string)list[j].Key, (string)list[j].Value, TabWidth, MaxWidth);
                    }
                }
                writer.Flush();
            }
            finally
            {
                stream.Dispose();
            }
        }
       
        /// <summary>
        /// Collects string-valued entries of this dictionary, then of its merged dictionaries depth
        /// first; a key defined in several dictionaries is collected once for each and so appears
        /// repeatedly in the output.
        /// </summary>
        private static void Extract(ResourceDictionary dictionary, List<DictionaryEntry> list)
        {
            foreach (DictionaryEntry ent in dictionary)
            {
                if (ent.Value is string)
                {
                    list.Add(ent);
                }
            }
            foreach (ResourceDictionary dic in dictionary.MergedDictionaries)
            {
                Extract(dic, list);
            }
        }

        /// <summary>
        /// Each key is cast to string, so an entry with a string value but a non-string key throws
        /// InvalidCastException here.
        /// </summary>
        private static int GetMaxKeyLen(List<DictionaryEntry> list)
        {
            int m = 0;
            foreach (DictionaryEntry ent in list)
            {
                if (m < ((string)ent.Key).Length)
                {
                    m = ((string)ent.Key).Length;
                }
            }
            return m;
        }


        /// <summary>
        /// Case-insensitive, culture-aware comparison that sets the output order of Extract and
        /// Merge.
        /// </summary>
        private static int CompareDictionaryEntry(DictionaryEntry a, DictionaryEntry b)
        {
            return string.Compare((string)a.Key, (string)b.Key, true);
        }

        /// <summary>
        /// 現在リソースに設定されているテキストを抽出する
        /// </summary>
        /// <param name="TabWidth"></param>
        private static void Extract(int TabWidth)
        {
            // Writes every string resource, sorted, to <exe>_src.txt with a UTF-8 byte order mark,
            // in the same layout Load reads.
            ResourceDictionary rd = Application.Current.Resources;

            List<DictionaryEntry> list = new List<DictionaryEntry>();
            Extract(rd,list);

            list.Sort(CompareDictionaryEntry);

            string Path = Assembly.GetEntryAssembly().Location;
            string srcFilename = System.IO.Path.GetDirectoryName(Path) + @"\" + System.IO.Path.GetFileNameWithoutExtension(Path) + "_src.txt";

            // Rounds up past the longest key: longest 8 with TabWidth 4 gives (8/4+1)*4 = 12, so
            // that key still gets one tab and every value starts at column 12.
            int MaxWidth = ((GetMaxKeyLen(list)) / TabWidth  +1) * TabWidth;

            Stream stream = new FileStream(srcFilename, FileMode.Create, FileAccess.Write, FileShare.Read);
            try
            {
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(true));
                foreach (DictionaryEntry ent in list)
                {
                    writer.Write(ent.Key);
                    int len = ((MaxWidth - ((string)ent.Key).Length) - 1) / TabWidth;
                    while (len >= 0)
                    {
                        len--;
                        writer.Write('\t');
                    }
                    writer.WriteLine(Escape((string)ent.Value));
                }
                writer.Flush();
            }
            finally
            {
                stream.Dispose();
            }
        }

        /// <summary>
        /// Turns newline, carriage return and backslash into two-character sequences so any value
        /// fits on one line of a language file; Unescape reverses it.
        /// </summary>
        public static string Escape(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length * 2);
            foreach (char ch in text)
            {
                switch (ch)
                {
                    case '\n':
                        sb.Append(@"\n");
                        break;
                    case '\r':
                        sb.Append(@"\r");
                        break;
                    case '\\':
                        sb.Append(@"\\");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Decodes \n, \r and \\; any other backslash pair is kept as written and a trailing lone
        /// backslash is kept, so "C:\x\" comes back unchanged.
        /// </summary>
        public static string Unescape(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            bool check = false;
            foreach(char ch in text)
            {
                if( check )
                {
                    check = false;
                    switch(ch)
                    {
                        case 'n':
                            sb.Append('\n');
                            break;
                        case 'r':
                            sb.Append('\r');
                            break;
                        case '\\':
                            sb.Append('\\');
                            break;
                        default:
                            sb.Append('\\');
                            sb.Append( ch );
                            break;
                    }
                }
                else
                {
                    if (ch == '\\')
                    {
                        check = true;
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                }
            }
            if (check)
            {
                sb.Append('\\');
            }
            return sb.ToString();
        }
    }
}
