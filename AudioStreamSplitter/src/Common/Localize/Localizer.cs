/*
 * Replaces the running WPF application's string resources with text from a translation file beside
 * the executable, and offers command-line tools that dump those strings or merge them into such
 * files. Run reads the switches once at startup and either runs a tool or falls through to
 * Localize. Both paths need Application.Current.Resources to already hold the built-in strings. A
 * translation file is UTF-8 lines, each a key, then whitespace, then an escaped value, with ';'
 * starting a comment line. Load, Escape and Unescape define that format, and Extract and Merge
 * write it.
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
        /// <summary>
        /// Suffix shared by all translation file names; Merge and Extract build their other endings
        /// inline.
        /// </summary>
        const String FileExt = ".txt";
        /// <summary>
        /// Set only by Localize, so it stays null when a tool switch ran instead.
        /// </summary>
        static String g_CurrentLang;

        public static String CurrentLang { get { return g_CurrentLang; } }

        /// <summary>
        /// Switches act as they are met, left to right, so /TAB: and /MIX must come before /EXTRACT
        /// or /MERGE, and /LANG: before /MERGE or /SHOWLANG, to affect them. Returns true when a
        /// tool switch ran; no translation is then applied and the caller should exit. Other
        /// arguments, such as file names, are ignored here.
        /// </summary>
        public static Boolean Run(String[] Args)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;

            String lang = culture.Name;
            int tab_width = 4;
            Boolean mix = false;
            Boolean exit = false;
            foreach (String arg in Args)
            {
                // Matching uses an upper-cased copy, so switches are case-insensitive, but the
                // language tag is cut from the original argument and keeps its case.
                String upper = arg.ToUpperInvariant();
                if (upper.IndexOf("/LANG:") == 0)
                {
                    lang = arg.Substring("/LANG:".Length);
                }
                else if (upper.IndexOf("/TAB:") == 0)
                {
                    // A value that fails to parse keeps the previous width, and zero or a negative
                    // value resets it to 4, so the padding arithmetic never divides by zero.
                    try
                    {
                        tab_width = Int32.Parse(arg.Substring("/TAB:".Length));
                        if (tab_width <= 0) tab_width = 4;
                    }
                    catch
                    {
                    }
                }
                else switch (upper)
                    {
                        case "/EXTRACT":
                            Extract(tab_width);
                            exit = true;
                            break;
                        case "/MIX":
                            mix = true;
                            break;
                        case "/MERGE":
                            Merge(lang, tab_width, mix);
                            exit = true;
                            break;
                        case "/SHOWLANG":
                            String ApplicationName = Path.GetFileName(Assembly.GetEntryAssembly().Location);
                            MessageBox.Show(lang, ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                            exit = true;
                            break;
                    }
            }

            // Without a tool switch, the chosen language is applied; it defaults to the current
            // culture name, such as ja-JP.
            if (!exit)
            {
                Localize(lang);
            }

            return exit;
        }

        public static void Localize()
        {
            Localize(CultureInfo.CurrentCulture.Name);
        }

        /// <summary>
        /// One accepted line of a translation file; Order is its position among accepted lines and
        /// decides which of two equal keys survives.
        /// </summary>
        class KeyValue : IComparable
        {
            public String Key;
            public String Value;
            public int Order;
            #region IComparable メンバ

            /// <summary>
            /// Compares keys only, so equal keys end up next to each other after sorting.
            /// </summary>
            public int CompareTo(Object obj)
            {
                return (Key.CompareTo((obj as KeyValue).Key));
            }

            #endregion

            override
            public String ToString()
            {
                return Key + " " + Value;
            }
        }

        /// <summary>
        /// Appends the stream's entries to list, then sorts by key and leaves each key once. A line
        /// is skipped when it is blank after leading spaces and tabs are removed, when it starts
        /// with ';', or when nothing separates its key from a value.
        /// </summary>
        private static void Load(Stream stream, List<KeyValue> list)
        {
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            String line;
            char[] separator = { ' ', '\t' };
            int order = 0;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.TrimStart(separator);
                if (line.Length > 0 && line[0] != ';')
                {
                    int p = line.IndexOfAny(separator);
                    if (p > 0)
                    {
                        KeyValue data = new KeyValue();
                        data.Key = line.Substring(0, p).Trim();
                        if (data.Key != "")
                        {
                            p++;
                            // The value is trimmed before unescaping, so leading or trailing
                            // spaces and tabs cannot be kept; line breaks and backslashes must be
                            // written as \n, \r and \\.
                            data.Value = Unescape(line.Substring(p, line.Length - p).Trim());
                            data.Order = order;
                            order++;
                            list.Add(data);
                        }
                    }
                }
            }
            list.Sort();

            // List.Sort is not stable, so Order settles duplicates: walking backward, the earlier
            // of each equal pair is placed in slot i-1 and slot i is removed. With "Title A" at
            // Order 0 and "Title B" at Order 2, only "Title A" remains.
            for (int i = list.Count - 1; i > 0; i--)
            {
                KeyValue cur = list[i];
                KeyValue prev = list[i - 1];
                if (cur.Key == prev.Key)
                {
                    if (cur.Order < prev.Order)
                    {
                        list[i - 1] = cur;
                    }
                    list.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns true when the whole file was read. On any error, including a missing file, the
        /// list is cleared so no partial content is used, and the next file Localize tries starts
        /// from an empty list.
        /// </summary>
        private static Boolean Load(String filename, List<KeyValue> patch_list)
        {
            try
            {
                // FileShare.ReadWrite lets the file be opened even while another process has it
                // open for writing.
                Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using (stream)
                {
                    Load(stream, patch_list);
                }
                return true;
            }
            catch
            {
                patch_list.Clear();
            }

            return false;
        }

        /// <summary>
        /// If a dictionary holds the key, the value is replaced there and its merged dictionaries
        /// are not searched. Otherwise every merged dictionary is searched recursively, so sibling
        /// dictionaries may each be patched. A key found nowhere is not added.
        /// </summary>
        private static void Patch(ResourceDictionary dictionary, String key, String value)
        {
            if (dictionary.Contains(key))
            {
                dictionary[key] = value;
            }
            else
            {
                foreach (ResourceDictionary child in dictionary.MergedDictionaries)
                {
                    Patch(child, key, value);
                }
            }
        }

        /// <summary>
        /// Tries "&lt;exe folder&gt;\&lt;exe name&gt;_&lt;lang&gt;.txt" and, when the tag has a
        /// region, the language part alone: for ja-JP that is "&lt;exe name&gt;_ja-JP.txt" and then
        /// "&lt;exe name&gt;_ja.txt". Only the first file that loads is applied; if none loads, the
        /// built-in strings stay.
        /// </summary>
        private static void Localize(String Lang)
        {
            g_CurrentLang = Lang;

            String[] files;
            String str = Assembly.GetEntryAssembly().Location;
            String head = Path.GetDirectoryName(str) + "\\" + Path.GetFileNameWithoutExtension(str) + "_";
            int p = Lang.IndexOf('-');
            if (p > 0)
            {
                files = new string[]{
                    head + Lang + FileExt,
                    head + Lang.Substring(0, p) + FileExt,
                };
            }
            else
            {
                files = new string[]{
                    head + Lang + FileExt,
                };
            }
            List<KeyValue> list = new List<KeyValue>();

            foreach (String file in files)
            {
                if (Load(file, list))
                {
                    foreach (KeyValue data in list)
                    {
                        Patch(Application.Current.Resources, data.Key, data.Value);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Writes the key, then tabs so that the value starts at column max when tabs are TabWidth
        /// wide. The count is (max - key length - 1) / TabWidth + 1. For example, with max 16 and
        /// TabWidth 4, a 5-character key gets (16-5-1)/4+1 = 3 tabs, reaching columns 8, 12 and 16.
        /// </summary>
        private static void Write(
            StreamWriter writer,
            String key,
            String value,
            int TabWidth,
            int max)
        {
            writer.Write(key);
            int tab = (max - key.Length - 1) / TabWidth;
            while (tab >= 0)
            {
                tab--;
                writer.Write('\t');
            }
            writer.WriteLine(Escape(value));
        }

        /// <summary>
        /// Writes "&lt;exe name&gt;_&lt;lang&gt;.marged.txt" listing every string resource in
        /// case-insensitive key order. Each value comes from "&lt;exe name&gt;_&lt;lang&gt;.txt"
        /// where that file has the key, and is the built-in value otherwise. Keys found only in the
        /// translation file are dropped. With mix, each entry is preceded by its built-in value on
        /// a ';' line, which Load reads as a comment.
        /// </summary>
        private static void Merge(String Lang, int TabWidth, Boolean mix)
        {
            ResourceDictionary dictionary = Application.Current.Resources;

            List<DictionaryEntry> list = new List<DictionaryEntry>();
            Extract(dictionary, list);

            list.Sort(CompareDictionaryEntry);

            String str = Assembly.GetEntryAssembly().Location;
            String head = Path.GetDirectoryName(str) + "\\" + Path.GetFileNameWithoutExtension(str) + "_" + Lang;

            // The +1 leaves room for the ';' that mix adds. For example, a longest key of 15 with
            // TabWidth 4 gives ((15+1)/4+1)*4 = 20, so a 16-character ";key" still gets one tab
            // and values align at column 20.
            int max = ((GetMaxKeyLen(list) + 1) / TabWidth + 1) * TabWidth;
            List<KeyValue> patch_list = new List<KeyValue>();

            Stream stream = new FileStream(head + ".marged.txt", FileMode.Create, FileAccess.Write, FileShare.Read);
            using (stream)
            {
                // UTF8Encoding(true) writes a byte order mark, which the StreamReader in Load
                // recognises and skips.
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(true));
                if (Load(head + FileExt, patch_list))
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        DictionaryEntry entry = list[i];
                        String key = (String)entry.Key;
                        if (mix)
                        {
                            Write(writer, ";" + key,  (String)list[i].Value, TabWidth, max);
                        }
                        Boolean found = false;
                        // Linear search of the loaded translations for each resource key.
                        foreach (KeyValue data in patch_list)
                        {
                            if (data.Key == key)
                            {
                                Write(writer, key, data.Value, TabWidth, max);
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            Write(writer, key, (String)list[i].Value, TabWidth, max);
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (mix)
                        {
                            Write(writer, ";" + (String)list[i].Key, (String)list[i].Value, TabWidth, max);
                        }
                        Write(writer, (String)list[i].Key, (String)list[i].Value, TabWidth, max);
                    }
                }

                writer.Flush();
            }
        }

        /// <summary>
        /// Collects the string-valued entries of a dictionary, then of each merged dictionary
        /// recursively; a key present in two dictionaries is collected twice. Resources that are
        /// not strings are skipped.
        /// </summary>
        private static void Extract(ResourceDictionary dictionary, List<DictionaryEntry> list)
        {
            foreach (DictionaryEntry entry in dictionary)
            {
                if (entry.Value is String)
                {
                    list.Add(entry);
                }
            }

            foreach (ResourceDictionary child in dictionary.MergedDictionaries)
            {
                Extract(child, list);
            }
        }

        private static int GetMaxKeyLen(List<DictionaryEntry> list)
        {
            int max = 0;
            foreach (DictionaryEntry entry in list)
            {
                if (max < ((String)entry.Key).Length)
                {
                    max = ((String)entry.Key).Length;
                }
            }
            return max;
        }

        /// <summary>
        /// Case-insensitive order used only for written files; Load sorts with KeyValue.CompareTo
        /// instead.
        /// </summary>
        private static int CompareDictionaryEntry(DictionaryEntry a, DictionaryEntry b)
        {
            return (String.Compare((String)a.Key, (String)b.Key, true));
        }

        /// <summary>
        /// Dumps every string resource to "&lt;exe name&gt;_src.txt" in the format Load reads, as a
        /// base for a new translation file; the tab padding matches Write.
        /// </summary>
        private static void Extract(int TabWidth)
        {
            ResourceDictionary dictionary = Application.Current.Resources;

            List<DictionaryEntry> list = new List<DictionaryEntry>();
            Extract(dictionary, list);

            list.Sort(CompareDictionaryEntry);

            String str = Assembly.GetEntryAssembly().Location;
            String file = Path.GetDirectoryName(str) + "\\" + Path.GetFileNameWithoutExtension(str) + "_src.txt";

            // There is no ';' prefix here, so a longest key of 10 with TabWidth 4 gives (10/4+1)*4
            // = 12, leaving at least one tab after every key.
            int max = ((GetMaxKeyLen(list) / TabWidth) + 1) * TabWidth;

            Stream stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read);
            using (stream)
            {
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(true));
                foreach (DictionaryEntry entry in list)
                {
                    writer.Write(entry.Key);
                    int tab = (max - ((String)entry.Key).Length - 1) / TabWidth;
                    while (tab >= 0)
                    {
                        tab--;
                        writer.Write('\t');
                    }
                    writer.WriteLine(Escape((String)entry.Value));
                }

                writer.Flush();
            }
        }

        /// <summary>
        /// Encodes line feed, carriage return and backslash so a value fits on one line, and
        /// Unescape reverses it. The text a\b followed by a line feed is written as a\\b\n.
        /// </summary>
        public static String Escape(String text)
        {
            StringBuilder builder = new StringBuilder(text.Length * 2);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    default:
                        builder.Append(c);
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Decodes \n, \r and \\. Any other backslash pair is kept as written, so \t stays two
        /// characters, and a lone trailing backslash is kept.
        /// </summary>
        public static String Unescape(String text)
        {
            StringBuilder builder = new StringBuilder(text.Length);
            Boolean escape = false;

            foreach (char c in text)
            {
                if (escape)
                {
                    escape = false;
                    switch (c)
                    {
                        case 'n':
                            builder.Append('\n');
                            break;
                        case 'r':
                            builder.Append('\r');
                            break;
                        case '\\':
                            builder.Append('\\');
                            break;
                        default:
                            builder.Append('\\');
                            builder.Append(c);
                            break;
                    }
                }
                else
                {
                    if (c == '\\')
                    {
                        escape = true;
                    }
                    else
                    {
                        builder.Append(c);
                    }
                }
            }

            if (escape)
            {
                builder.Append('\\');
            }

            return builder.ToString();
        }
    }
}
