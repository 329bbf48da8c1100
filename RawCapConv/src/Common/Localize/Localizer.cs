/*
 * Replaces string resources of the running WPF application with translations read from plain text
 * files next to the executable, and writes such files for translators. Each file line holds a key,
 * blanks and an escaped value, and a leading ';' marks a comment. Run reads command-line switches
 * and either performs a tool action (extract, merge or show language) or applies the translation
 * for the chosen language through Localize. Localize loads <exe name>_<lang>.txt and patches
 * matching keys in Application.Current.Resources and its merged dictionaries. Extract and Merge
 * walk the same resources, sort them by key and align values on tab stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;

namespace Common.Localize
{
    public class Localizer
    {
        const string FileExt = ".txt";

        /// <summary>
        /// Set by Localize to the language it tried, even when no translation file was found.
        /// </summary>
        static string g_CurrentLang;

        public static string CurrentLang
        {
            get
            {
                return g_CurrentLang;
            }
        }

        /// <summary>
        /// Switches are read left to right and act at once, so /LANG:, /TAB: and /MIX affect only
        /// commands that follow them; for example, "/LANG:fr /MIX /MERGE" merges French with mixed
        /// output. Unknown arguments are ignored. Returns true when a tool command ran, in which
        /// case no translation is applied.
        /// </summary>
        public static bool Run(string[] Args)
        {
            string Lang = CultureInfo.CurrentCulture.Name;
            int TabWidth = 4;
            bool Mix = false;
            bool Handled = false;

            foreach (string Arg in Args)
            {
                string Upper = Arg.ToUpperInvariant();
                // Prefixes are matched on the upper-cased copy, so matching ignores case, but the
                // value is cut from the original argument so its case is kept.
                if (Upper.IndexOf("/LANG:") == 0)
                {
                    Lang = Arg.Substring(6);
                }
                else if (Upper.IndexOf("/TAB:") == 0)
                {
                    try
                    {
                        // A value that does not parse leaves the width unchanged; zero or less
                        // resets it to 4.
                        TabWidth = int.Parse(Arg.Substring(5));
                        if (TabWidth <= 0)
                            TabWidth = 4;
                    }
                    catch
                    {
                    }
                }
                else
                {
                    switch (Upper)
                    {
                    case "/EXTRACT":
                        Extract(TabWidth);
                        Handled = true;
                        break;
                    case "/MIX":
                        Mix = true;
                        break;
                    case "/MERGE":
                        Merge(Lang, TabWidth, Mix);
                        Handled = true;
                        break;
                    case "/SHOWLANG":
                        MessageBox.Show(Lang,
                                        Path.GetFileName(Assembly.GetEntryAssembly().Location),
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Information);
                        Handled = true;
                        break;
                    }
                }
            }
            if (!Handled)
                Localize(Lang);
            return Handled;
        }

        public static void Localize()
        {
            Localize(CultureInfo.CurrentCulture.Name);
        }

        /// <summary>
        /// Parses key/value lines into list and then keeps one entry per key. For example, the line
        /// "Title&lt;tab&gt;&lt;tab&gt;Hello\nWorld" gives key Title and a value with a real line
        /// break between Hello and World.
        /// </summary>
        static void Load(Stream stream, List<KeyValue> list)
        {
            StreamReader Reader = new StreamReader(stream, Encoding.UTF8);
            string Line;
            char[] Blanks = new char[] { ' ', '\t' };
            int Order = 0;

            while ((Line = Reader.ReadLine()) != null)
            {
                // Leading blanks are dropped first, so indented comments and keys are accepted.
                Line = Line.TrimStart(Blanks);
                if (Line.Length > 0 && Line[0] == ';')
                    continue;

                int Separator = Line.IndexOfAny(Blanks);
                // A line with no blank after the key, including an empty line, carries no value
                // and is skipped.
                if (Separator <= 0)
                    continue;

                KeyValue Item = new KeyValue();
                Item.Key = Line.Substring(0, Separator).Trim();
                if (Item.Key == "")
                    continue;

                ++Separator;
                Item.Value = Unescape(Line.Substring(Separator).Trim());
                // Order records the position among accepted lines; it is needed because sorting
                // does not keep equal keys in file order.
                Item.Order = Order;
                ++Order;
                list.Add(Item);
            }

            // After sorting, equal keys are adjacent. Walking backwards, each pair keeps the entry
            // with the lower Order in slot i-1 and removes slot i. So keys A(0), B(1), A(2) reduce
            // to A(0), B(1), and the first occurrence in the file wins even in runs of three or
            // more.
            list.Sort();
            for (int i = list.Count - 1; i > 0; i--)
            {
                KeyValue Current = list[i];
                KeyValue Previous = list[i - 1];
                if (Current.Key == Previous.Key)
                {
                    if (Current.Order < Previous.Order)
                        list[i - 1] = Current;
                    list.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Reads a whole translation file into patch_list and returns true. On any failure the list
        /// is emptied, so no partial contents are used, and false is returned.
        /// </summary>
        static bool Load(string filename, List<KeyValue> patch_list)
        {
            try
            {
                // FileShare.ReadWrite lets the file be read while another program has it open for
                // writing.
                using (Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    Load(stream, patch_list);
                    return true;
                }
            }
            catch
            {
                patch_list.Clear();
            }
            return false;
        }

        /// <summary>
        /// If this dictionary holds the key, its value is replaced and the merged dictionaries are
        /// not searched. Otherwise every merged dictionary is searched recursively, and each one
        /// holding the key is patched. A key found nowhere is ignored.
        /// </summary>
        static void Patch(ResourceDictionary dictionary, string key, string value)
        {
            if (dictionary.Contains(key))
            {
                dictionary[key] = value;
                return;
            }
            foreach (ResourceDictionary Merged in dictionary.MergedDictionaries)
            {
                Patch(Merged, key, value);
            }
        }

        static void Localize(string Lang)
        {
            g_CurrentLang = Lang;

            string[] Files;
            string Location = Assembly.GetEntryAssembly().Location;
            // For an executable Tool.exe and language "de-AT", the candidates are Tool_de-AT.txt
            // and then Tool_de.txt in the executable's folder; a language without a hyphen gives
            // one candidate.
            string BaseName = Path.GetDirectoryName(Location) + "\\" + Path.GetFileNameWithoutExtension(Location) + "_";
            int Hyphen = Lang.IndexOf('-');
            if (Hyphen > 0)
                Files = new string[] { BaseName + Lang + FileExt, BaseName + Lang.Substring(0, Hyphen) + FileExt };
            else
                Files = new string[] { BaseName + Lang + FileExt };

            List<KeyValue> PatchList = new List<KeyValue>();
            foreach (string File in Files)
            {
                // The first file that loads wins and the rest are not read; a failed load empties
                // PatchList, so nothing carries over to the next candidate.
                if (Load(File, PatchList))
                {
                    foreach (KeyValue Item in PatchList)
                    {
                        Patch(Application.Current.Resources, Item.Key, Item.Value);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Writes key, then tabs up to column max, then the escaped value. Tabs+1 tabs are written:
        /// with max 16, tab width 4 and a 5-character key, (16-5-1)/4 = 2 gives three tabs,
        /// stopping at 8, 12 and 16. Callers choose max greater than every key they write, so at
        /// least one tab always separates key and value.
        /// </summary>
        static void Write(StreamWriter writer, string key, string value, int TabWidth, int max)
        {
            writer.Write(key);
            int Tabs = (max - key.Length - 1) / TabWidth;
            while (Tabs >= 0)
            {
                Tabs--;
                writer.Write('\t');
            }
            writer.WriteLine(Escape(value));
        }

        /// <summary>
        /// Produces &lt;exe name&gt;_&lt;Lang&gt;.marged.txt listing every string resource in key
        /// order. Each value comes from the existing &lt;exe name&gt;_&lt;Lang&gt;.txt when it has
        /// that key, and from the resource itself otherwise. With mix, each line is preceded by the
        /// original value under a ';'-prefixed key, which Load reads as a comment. Keys in the old
        /// file that match no resource are not carried over.
        /// </summary>
        static void Merge(string Lang, int TabWidth, bool mix)
        {
            ResourceDictionary Resources = Application.Current.Resources;
            List<DictionaryEntry> Entries = new List<DictionaryEntry>();
            Extract(Resources, Entries);
            Entries.Sort(CompareDictionaryEntry);

            string Location = Assembly.GetEntryAssembly().Location;
            string BaseName = Path.GetDirectoryName(Location) + "\\" + Path.GetFileNameWithoutExtension(Location) + "_" + Lang;
            // Leaves one more column than Extract, to make room for the ';' prefix. With a longest
            // key of 7 and tab width 4, Extract uses 8 but this gives ((7+1)/4+1)*4 = 12, so ";"
            // plus a 7-character key still ends before the value column.
            int Max = ((GetMaxKeyLen(Entries) + 1) / TabWidth + 1) * TabWidth;
            List<KeyValue> PatchList = new List<KeyValue>();

            // FileMode.Create replaces any earlier output; the source translation file itself is
            // only read.
            using (Stream stream = new FileStream(BaseName + ".marged.txt", FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                StreamWriter Writer = new StreamWriter(stream, new UTF8Encoding(true));
                if (Load(BaseName + FileExt, PatchList))
                {
                    for (int i = 0; i < Entries.Count; i++)
                    {
                        string Key = (string)Entries[i].Key;
                        if (mix)
                            Write(Writer, ";" + Key, (string)Entries[i].Value, TabWidth, Max);

                        bool Found = false;
                        foreach (KeyValue Item in PatchList)
                        {
                            if (Item.Key == Key)
                            {
                                Write(Writer, Key, Item.Value, TabWidth, Max);
                                Found = true;
                                break;
                            }
                        }
                        if (!Found)
                            Write(Writer, Key, (string)Entries[i].Value, TabWidth, Max);
                    }
                }
                else
                {
                    for (int i = 0; i < Entries.Count; i++)
                    {
                        if (mix)
                            Write(Writer, ";" + (string)Entries[i].Key, (string)Entries[i].Value, TabWidth, Max);
                        Write(Writer, (string)Entries[i].Key, (string)Entries[i].Value, TabWidth, Max);
                    }
                }
                Writer.Flush();
            }
        }

        /// <summary>
        /// Collects the string-valued entries of this dictionary first, then those of each merged
        /// dictionary, depth first; a key defined in several dictionaries appears once per
        /// dictionary. Keys must be strings, as later casts require.
        /// </summary>
        static void Extract(ResourceDictionary dictionary, List<DictionaryEntry> list)
        {
            foreach (DictionaryEntry Entry in dictionary)
            {
                if (Entry.Value is string)
                    list.Add(Entry);
            }
            foreach (ResourceDictionary Merged in dictionary.MergedDictionaries)
            {
                Extract(Merged, list);
            }
        }

        static int GetMaxKeyLen(List<DictionaryEntry> list)
        {
            int Max = 0;
            foreach (DictionaryEntry Entry in list)
            {
                if (Max < ((string)Entry.Key).Length)
                    Max = ((string)Entry.Key).Length;
            }
            return Max;
        }

        /// <summary>
        /// Orders keys without regard to case, so output files list keys alphabetically whatever
        /// their case.
        /// </summary>
        static int CompareDictionaryEntry(DictionaryEntry a, DictionaryEntry b)
        {
            return string.Compare((string)a.Key, (string)b.Key, true);
        }

        /// <summary>
        /// Writes every string resource, sorted, to &lt;exe name&gt;_src.txt as a template for a
        /// translation file. Max is the next tab stop past the longest key; for example, a longest
        /// key of 10 with width 4 gives 12.
        /// </summary>
        static void Extract(int TabWidth)
        {
            ResourceDictionary Resources = Application.Current.Resources;
            List<DictionaryEntry> Entries = new List<DictionaryEntry>();
            Extract(Resources, Entries);
            Entries.Sort(CompareDictionaryEntry);

            string Location = Assembly.GetEntryAssembly().Location;
            string FileName = Path.GetDirectoryName(Location) + "\\" + Path.GetFileNameWithoutExtension(Location) + "_src.txt";
            int Max = (GetMaxKeyLen(Entries) / TabWidth + 1) * TabWidth;

            using (Stream stream = new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                StreamWriter Writer = new StreamWriter(stream, new UTF8Encoding(true));
                foreach (DictionaryEntry Entry in Entries)
                {
                    Write(Writer, (string)Entry.Key, (string)Entry.Value, TabWidth, Max);
                }
                Writer.Flush();
            }
        }

        /// <summary>
        /// Escapes backslash, CR and LF so each value fits on one line of a translation file;
        /// Unescape reverses it. The builder is sized for the worst case, where every character
        /// doubles.
        /// </summary>
        public static string Escape(string text)
        {
            StringBuilder Result = new StringBuilder(text.Length * 2);
            foreach (char c in text)
            {
                switch (c)
                {
                case '\n':
                    Result.Append("\\n");
                    break;
                case '\r':
                    Result.Append("\\r");
                    break;
                case '\\':
                    Result.Append("\\\\");
                    break;
                default:
                    Result.Append(c);
                    break;
                }
            }
            return Result.ToString();
        }

        /// <summary>
        /// A backslash followed by n, r or another backslash becomes that single character. Any
        /// other pair is kept as written, and so is a trailing lone backslash. So backslash-n
        /// between a and b yields a line break, while backslash-t stays as a backslash and a t.
        /// </summary>
        public static string Unescape(string text)
        {
            StringBuilder Result = new StringBuilder(text.Length);
            bool Escaped = false;
            foreach (char c in text)
            {
                if (Escaped)
                {
                    Escaped = false;
                    switch (c)
                    {
                    case 'n':
                        Result.Append('\n');
                        break;
                    case 'r':
                        Result.Append('\r');
                        break;
                    case '\\':
                        Result.Append('\\');
                        break;
                    default:
                        Result.Append('\\');
                        Result.Append(c);
                        break;
                    }
                    continue;
                }
                if (c == '\\')
                    Escaped = true;
                else
                    Result.Append(c);
            }
            if (Escaped)
                Result.Append('\\');
            return Result.ToString();
        }

        /// <summary>
        /// Holds one parsed line. Sorting compares Key only, using the culture-aware,
        /// case-sensitive string comparison, and Order decides which duplicate survives.
        /// </summary>
        class KeyValue : IComparable
        {
            public string Key;
            public string Value;
            public int Order;

            public int CompareTo(object obj)
            {
                return Key.CompareTo(((KeyValue)obj).Key);
            }

            public override string ToString()
            {
                return Key + " " + Value;
            }
        }
    }
}
