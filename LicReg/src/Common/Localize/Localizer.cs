/*
 * Overrides string resources in the running WPF application with values read from per-language
 * text files of key/value lines, and writes such files from the current resources. Run reads
 * command-line switches in order and, if no tool switch ran, calls Localize. Localize picks a file
 * by culture name; Load parses it, sorts it and removes duplicate keys; Patch writes each value
 * into the application's resource dictionary tree. Extract and Merge walk the same tree, sort the
 * keys and write tab-aligned lines through Escape, which Unescape reverses on loading.
 * Application.Current and its resources must already exist, and g_CurrentLang records the last
 * language requested.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Text;
using System.Globalization;
namespace Common.Localize
{
    public class Localizer
    {
        /// <summary>
        /// One parsed line of a language file; Order records its position in the file, so
        /// duplicates can be resolved after sorting reorders the list.
        /// </summary>
        private class KeyValue : IComparable
        {
            public String Key;
            public String Value;
            public int Order;
            public int CompareTo(object obj)
            {
                // String.CompareTo is a culture-sensitive, case-sensitive comparison; the cast
                // throws if obj is not a KeyValue.
                return Key.CompareTo(((KeyValue)obj).Key);
            }
            public override string ToString()
            {
                return Key + " " + Value;
            }
        }
        private const String FileExt = ".txt";

        /// <summary>
        /// Localize sets this to the requested language even when no file for it is found, so it
        /// reports what was asked for, not what was applied.
        /// </summary>
        private static String g_CurrentLang;
        public static String CurrentLang
        {
            get { return g_CurrentLang; }
        }
        /// <summary>
        /// Switches act in the order given: /TAB: and /LANG: only affect an /EXTRACT or /MERGE that
        /// comes after them, and /MIX must come before /MERGE. Returns true when /EXTRACT, /MERGE
        /// or /SHOWLANG ran, and then no localization is applied; otherwise the resources are
        /// patched for Lang and false is returned.
        /// </summary>
        public static bool Run(String[] Args)
        {
            String Lang = CultureInfo.CurrentCulture.Name;
            int TabWidth = 4;
            bool mix = false;
            bool run = false;
            foreach (String arg1 in Args)
            {
                String arg = arg1.ToUpperInvariant();
                if (arg.IndexOf("/LANG:") == 0)
                {
                    // The switch is matched upper-cased, but the language is taken from the
                    // original argument, so /lang:ja-JP gives ja-JP with its case kept.
                    Lang = arg1.Substring(6);
                }
                else if (arg.IndexOf("/TAB:") == 0)
                {
                    try
                    {
                        // A value that fails to parse keeps the previous width; zero or a negative
                        // value resets it to 4.
                        TabWidth = Int32.Parse(arg1.Substring(5));
                        if (TabWidth <= 0)
                            TabWidth = 4;
                    }
                    catch
                    {
                    }
                }
                else switch (arg)
                    {
                        case "/EXTRACT":
                            {
                                Extract(TabWidth);
                                run = true;
                            }
                            break;
                        case "/MIX":
                            {
                                mix = true;
                            }
                            break;
                        case "/MERGE":
                            {
                                Merge(Lang, TabWidth, mix);
                                run = true;
                            }
                            break;
                        case "/SHOWLANG":
                            {
                                MessageBox.Show(Lang, Path.GetFileName(Assembly.GetEntryAssembly().Location), MessageBoxButton.OK, MessageBoxImage.Information);
                                run = true;
                            }
                            break;
                    }
            }
            if (!run)
            {
                Localize(Lang);
            }
            return run;
        }
        public static void Localize()
        {
            Localize(CultureInfo.CurrentCulture.Name);
        }
        /// <summary>
        /// Appends entries to list, then sorts it and removes duplicate keys. The key ends at the
        /// first space or tab, so keys cannot contain either. A line with no separator, such as a
        /// bare key, is skipped, while "key " gives an empty value.
        /// </summary>
        private static void Load(Stream stream, List<KeyValue> list)
        {
            var reader = new StreamReader(stream, Encoding.UTF8);
            String str;
            char[] whiteSpace = new char[] { ' ', '\t' };
            int order = 0;
            while ((str = reader.ReadLine()) != null)
            {
                str = str.TrimStart(whiteSpace);
                if (str.Length > 0 && str[0] == ';')
                    continue;
                var pos = str.IndexOfAny(whiteSpace);
                if (pos <= 0)
                    continue;
                var item = new KeyValue();
                item.Key = str.Substring(0, pos).Trim();
                if (item.Key == "")
                    continue;
                pos ++;
                // Trim runs before Unescape, so plain spaces at either end of a value are lost,
                // but an escaped \n at the end survives.
                item.Value = Unescape(str.Substring(pos, str.Length - pos).Trim());
                item.Order = order;
                order++;
                list.Add(item);
            }
            // List.Sort is not stable, so equal keys end up adjacent in no set order; the pass
            // below uses Order instead.
            list.Sort();
            // Walking down from the end, each adjacent pair with the same key collapses to
            // whichever came first in the file. With three copies at Orders 7, 2 and 5, the copy
            // from Order 2 survives.
            for (int i = list.Count - 1; i > 0; i--)
            {
                var prev = list[i];
                var next = list[i - 1];
                if (prev.Key == next.Key)
                {
                    if(prev.Order<next.Order)
                        list[i-1] = prev;
                    list.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Any failure to open or read, including a missing file, clears the whole list and returns
        /// false so the caller can try the next file. FileShare.ReadWrite lets the file be read
        /// while another program has it open for writing.
        /// </summary>
        private static bool Load(String filename, List<KeyValue> patch_list)
        {
            try
            {
                var f = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                try
                {
                    Load(f, patch_list);
                    return true;
                }
                finally
                {
                    f.Dispose();
                }
            }
            catch
            {
                patch_list.Clear();
            }
            return false;
        }
        /// <summary>
        /// A key found at this level is replaced here, and merged dictionaries are not searched.
        /// Otherwise every merged dictionary is searched, so one key can be patched in several of
        /// them. A key found nowhere is ignored, not added.
        /// </summary>
        private static void Patch(ResourceDictionary dictionary, String key, String value)
        {
            if (dictionary.Contains(key))
            {
                dictionary[key] = value;
            }
            else
            {
                foreach (ResourceDictionary x in dictionary.MergedDictionaries)
                {
                    Patch(x, key, value);
                }
            }
        }
        /// <summary>
        /// For Lang ja-JP beside App.exe, tries App_ja-JP.txt and then App_ja.txt, and applies only
        /// the first file that loads. If neither loads, the resources stay unchanged.
        /// </summary>
        private static void Localize(String Lang)
        {
            g_CurrentLang = Lang;
            String[] files;
            String appfile = Assembly.GetEntryAssembly().Location;
            String basename = System.IO.Path.GetDirectoryName(appfile) + "\\" + System.IO.Path.GetFileNameWithoutExtension(appfile) + "_";
            var pos = Lang.IndexOf('-');
            if (pos > 0)
            {
                files = new String[] { basename + Lang + FileExt, basename + Lang.Substring(0, pos) + FileExt };
            }
            else
            {
                files = new String[] { basename + Lang + FileExt };
            }

            // One list is shared by the attempts; a failed Load clears it, so entries from
            // different files never mix.
            List<KeyValue> list = new List<KeyValue>();
            foreach (String filename in files)
            {
                if (Load(filename, list))
                {
                    foreach (KeyValue item in list)
                    {
                        Patch(Application.Current.Resources, item.Key, item.Value);
                    }
                    break;
                }

            }
        }
        /// <summary>
        /// Pads the key with tabs so the value starts at column max; the loop writes tabs+1 tabs.
        /// For max 16, TabWidth 4 and a 5-character key, tabs is (16-5-1)/4 = 2, so 3 tabs reach
        /// columns 8, 12 and 16.
        /// </summary>
        private static void Write(StreamWriter writer, String key, String value, int TabWidth, int max)
        {
            writer.Write(key);
            var tabs = (max - key.Length - 1) / TabWidth;
            while (tabs >= 0)
            {
                tabs--;
                writer.Write('\t');
            }
            writer.WriteLine(Escape(value));
        }
        /// <summary>
        /// Writes &lt;exe&gt;_&lt;Lang&gt;.marged.txt listing every string resource in key order.
        /// When &lt;exe&gt;_&lt;Lang&gt;.txt loads, its values replace the resource values for
        /// matching keys, and its keys with no matching resource are dropped. No neutral-language
        /// fallback is tried here.
        /// </summary>
        private static void Merge(String Lang, int TabWidth, bool mix)
        {
            ResourceDictionary src = Application.Current.Resources;
            List<DictionaryEntry> list = new List<DictionaryEntry>();
            Extract(src, list);
            list.Sort(CompareDictionaryEntry);
            String appfile = Assembly.GetEntryAssembly().Location;
            String basename = System.IO.Path.GetDirectoryName(appfile) + "\\" + System.IO.Path.GetFileNameWithoutExtension(appfile) + "_" + Lang;
            // One extra column is reserved for the ';' prefix of /MIX lines: a longest key of 15
            // with TabWidth 4 gives (16/4+1)*4 = 20.
            var max = (GetMaxKeyLen(list) + 1) / TabWidth + 1;
            max *= TabWidth;
            List<KeyValue> AlreadyList = new List<KeyValue>();

            var w = new FileStream(basename + ".marged.txt", FileMode.Create, FileAccess.Write, FileShare.Read);
            try
            {
                // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                StreamWriter writer = new StreamWriter(w, new UTF8Encoding(true));
                if (Load(basename + FileExt, AlreadyList))
                {
                    for (int i=0; i < list.Count; i++)
                    {
                        var key = (String)list[i].Key;
                        // With /MIX, the resource's own value is written first as a ';' line,
                        // which Load skips, so it sits beside the translation for reference.
                        if (mix)
                        {
                            Write(writer, ";" + key, (String)list[i].Value, TabWidth, max);
                        }
                        // Linear search; goto Next skips the fallback line below once a translated
                        // value has been written.
                        foreach(var item in AlreadyList)
                        {
                            if(item.Key == key)
                            {
                                Write(writer, key, item.Value, TabWidth, max);
                                goto Next;
                            }
                        }
                        Write(writer, key, (String)list[i].Value, TabWidth, max);
Next:;
                    }
                }
                else
                {
                    for (int i=0; i < list.Count; i++)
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
            finally
            {
                w.Dispose();
            }
        }
        /// <summary>
        /// Collects entries whose value is a string, first from this level and then from each
        /// merged dictionary in turn, so a key defined in several dictionaries is collected once
        /// per dictionary. Later casts need each such key to be a string, or they throw
        /// InvalidCastException.
        /// </summary>
        private static void Extract(ResourceDictionary dictionary, List<DictionaryEntry> list)
        {
            foreach (DictionaryEntry item in dictionary)
            {
                if (item.Value is String)
                {
                    list.Add(item);
                }
            }
            foreach (ResourceDictionary item in dictionary.MergedDictionaries)
            {
                Extract(item, list);
            }
        }
        private static int GetMaxKeyLen(List<DictionaryEntry> list)
        {
            int max = 0;
            foreach (DictionaryEntry item in list)
            {
                if (max < ((String)item.Key).Length)
                {
                    max = ((String)item.Key).Length;
                }
            }
            return max;
        }
        private static int CompareDictionaryEntry(DictionaryEntry a, DictionaryEntry b)
        {
            // The comparison ignores case, so keys that differ only in case sort next to each
            // other.
            return String.Compare((String)a.Key, (String)b.Key, true);
        }
        /// <summary>
        /// Writes &lt;exe&gt;_src.txt, replacing any earlier one, with every string resource, as
        /// the starting point for a new language file.
        /// </summary>
        private static void Extract(int TabWidth)
        {
            ResourceDictionary src = Application.Current.Resources;
            List<DictionaryEntry> list = new List<DictionaryEntry>();
            Extract(src, list);
            list.Sort(CompareDictionaryEntry);

            String appfile = Assembly.GetEntryAssembly().Location;
            String filename = System.IO.Path.GetDirectoryName(appfile) + "\\" + System.IO.Path.GetFileNameWithoutExtension(appfile) + "_src.txt";
            // No ';' column is needed here: a longest key of 16 with TabWidth 4 gives (16/4+1)*4 =
            // 20.
            var max = GetMaxKeyLen(list) / TabWidth + 1;
            max *= TabWidth;
            var w = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.Read);
            try
            {
                StreamWriter writer = new StreamWriter(w, new UTF8Encoding(true));
                foreach (DictionaryEntry item in list)
                {
                    writer.Write(item.Key);
                    var tabs = (max - ((String)item.Key).Length-1) / TabWidth;
                    while (tabs >= 0)
                    {
                        tabs--;
                        writer.Write('\t');
                    }
                    writer.WriteLine(Escape((String)item.Value));
                }
                writer.Flush();
            }
            finally
            {
                w.Dispose();
            }
        }
        // \ -> "\\"      CR->"\r"      LF->"\n"
        public static String Escape(String text)
        {
            // Escaping keeps each value on one line of the file. A capacity of twice the length
            // covers the worst case, where every character is escaped. A null text throws.
            StringBuilder str = new StringBuilder(text.Length * 2);
            foreach (var c in text)
            {
                switch (c)
                {
                    case '\r':
                        str.Append("\\r");
                        break;
                    case '\n':
                        str.Append("\\n");
                        break;
                    case '\\':
                        str.Append("\\\\");
                        break;
                    default:
                        str.Append(c);
                        break;
                }
            }
            return str.ToString();
        }
        /// <summary>
        /// An unknown escape is kept as written, so C:\temp stays C:\temp instead of gaining a tab,
        /// and a trailing lone backslash is kept too; so Unescape(Escape(s)) gives back s.
        /// </summary>
        public static String Unescape(String text)
        {
            StringBuilder str = new StringBuilder(text.Length);
            bool escape = false;
            foreach (var c in text)
            {
                if (escape)
                {
                    escape = false;
                    switch (c)
                    {
                        case 'r':
                            str.Append('\r');
                            break;
                        case 'n':
                            str.Append('\n');
                            break;
                        case '\\':
                            str.Append('\\');
                            break;
                        default:
                            str.Append('\\');
                            str.Append(c);
                            break;
                    }
                }
                else if (c == '\\')
                {
                    escape = true;
                }
                else
                {
                    str.Append(c);
                }
            }
            if (escape)
            {
                str.Append('\\');
            }
            return str.ToString();
        }
    }
}
