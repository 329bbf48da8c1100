/*
 * Replaces string resources in the application's resource dictionaries with translations read from
 * a UTF-8 text file named after the executable and a culture, and can also write those strings out
 * as files. Run reads command-line switches in order: /EXTRACT, /MERGE and /SHOWLANG act and
 * suppress translation, otherwise Localize applies the first language file that loads. Load turns
 * a file into a sorted, de-duplicated key/value list, Patch searches nested merged dictionaries to
 * overwrite matching keys, and Escape and Unescape keep each value on one line. g_CurrentLang is
 * the only shared state, set on each Localize call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using System.Windows.Markup;
using System.Text;
using System.Reflection;
using System.Globalization;

namespace Common.Localize
{
   /// <summary>
   /// 翻訳クラス
   /// 
   /// 記述言語 UTF-8
   /// 
   /// キーと文字列を区切る空白文字はタブか半角スペース。
   /// 文字列に改行を含む場合は\nもしくは\r\nとエスケープ
   /// 
   /// </summary>

   public class Localizer
   {
      //言語ファイルの拡張子
      private const string FileExt = ".txt";

      //現在のロケール
      private static string g_CurrentLang;

      //現在のロケール
      public static string CurrentLang
      {
         get { return g_CurrentLang; }
      }

      /// <summary>
      /// 実行
      /// </summary>
      public static bool Run(string[] Args)
      {
         //起動時の言語
         string Lang = CultureInfo.CurrentCulture.Name;

         //タブ幅
         int TabWidth = 4;

         //マージ後の言語ファイルにソース言語文字列をコメントとして含める
         bool mix = false;

         //フラグ
         bool done = false;

         //コマンドライン解析
         foreach (string item in Args)
         {
            // Switches match case-insensitively, but values are cut from the original item so a
            // language name keeps its case; since arguments are read left to right, /TAB: only
            // affects a later /EXTRACT or /MERGE, and /LANG: and /MIX only a later /MERGE.
            string arg = item.ToUpperInvariant();
            if (arg.IndexOf("/LANG:") == 0)
            {
               //アプリ起動時の言語
               Lang = item.Substring(6);
            }
            else if (arg.IndexOf("/TAB:") == 0)
            {
               //テキスト出力時のタブの数
               try
               {
                  // A value that does not parse leaves the tab width as it was; zero or a negative
                  // value falls back to 4.
                  TabWidth = int.Parse(item.Substring(5));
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
               switch (arg)
               {
               case "/EXTRACT":
               {
                  //XAML内の言語定義を抜き出す
                  Extract(TabWidth);
                  done = true;
               }
               break;
               case "/MIX":
               {
                  //抜き出した言語定義を含んだマージ済言語ファイルを作成する
                  mix = true;
               }
               break;
               case "/MERGE":
               {
                  //抜き出した言語定義とマージ済言語ファイルをマージする
                  Merge(Lang, TabWidth, mix);
                  done = true;
               }
               break;

               case "/SHOWLANG":
               {
                  //コマンドラインで指定された言語と起動時の言語を表示する
                  MessageBox.Show(Lang, Path.GetFileName(Assembly.GetEntryAssembly().Location), MessageBoxButton.OK, MessageBoxImage.Information);
                  done = true;
               }
               break;
               }
            }
         }

         //引数で指定されたロケールを使用して翻訳する
         if (!done)
         {
            Localize(Lang);
         }

         // True means a tool switch ran and no translation was applied.
         return done;
      }

      /// <summary>
      /// 現在の言語に翻訳する
      /// </summary>
      public static void Localize()
      {
         Localize(CultureInfo.CurrentCulture.Name);
      }

      /// <summary>
      /// One key/value line of a language file; Order records its position among the accepted lines
      /// so duplicates can be resolved after sorting by Key.
      /// </summary>
      private class KeyValue : IComparable
      {
         public string Key;
         public string Value;

         /// <summary>
         /// 言語ファイル中の出現順序
         /// </summary>
         public int Order;

         public int CompareTo(Object obj)
         {
            // Sorting compares keys only, so equal keys end up adjacent but in no guaranteed
            // order; Order settles them afterwards.
            return Key.CompareTo(((KeyValue)obj).Key);
         }

         public override string ToString()
         {
            return Key + " " + Value;
         }
      }

      /// <summary>
      /// 言語ファイルの読み込み
      /// </summary>
      /// <param name="stream">言語ファイル</param>
      /// <param name="list">パッチ定義</param>
      private static void Load(Stream stream, List<KeyValue> list)
      {
         StreamReader reader = new StreamReader(stream, Encoding.UTF8);
         string str;
         char[] spaces = new char[] { ' ', '\t' };
         int order = 0;

         //テキストとして読み込む
         while (null != (str = reader.ReadLine()))
         {
            //行頭のスペースとタブを削除
            str = str.TrimStart(spaces);

            //長さ１以上かつ行頭がコメント以外のものを改行以前を設定行とみなす
            if ((0 < str.Length) && (';' != str[0]))
            {
               // The key ends at the first space or tab; a line with no whitespace (index -1) has
               // no value and is skipped, as are empty lines and lines starting with ';'.
               int index = str.IndexOfAny(spaces);

               //空白が存在していて、かつ空白以前にキーに利用できない文字が含まれていない
               if (0 < index)
               {
                  KeyValue keyValue = new KeyValue();

                  //左辺値取得
                  keyValue.Key = str.Substring(0, index).Trim();

                  //無効なキー以外
                  if ("" != keyValue.Key)
                  {
                     // Skips the separator; the rest is trimmed and unescaped, so the line
                     // Title<TAB>Hello\nWorld gives key Title and a value containing a real line
                     // break.
                     index++;

                     //本文を取得する
                     keyValue.Value = Unescape(str.Substring(index, str.Length - index).Trim());
                     keyValue.Order = order;
                     order++;
                     list.Add(keyValue);
                  }
               }
            }
         }

         //ソート
         list.Sort();

         //重複キーを消す
         //読み込んだ順番が若いもの(末尾側)を優先する
         for (int i = list.Count - 1; 0 < i; i--)
         {
            // Walking from the end, each equal pair keeps the entry with the smaller Order at i-1
            // and removes i, so in a run of duplicates the line that came first in the file
            // survives.
            var data0 = list[i];
            var data1 = list[i - 1];
            if (data0.Key == data1.Key)
            {
               if (data0.Order < data1.Order)
               {
                  list[i - 1] = data0;
               }
               list.RemoveAt(i);
            }
         }
      }

      private static bool Load(string filename, List<KeyValue> patch_list)
      {
         try
         {
            Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
               //定義を読み込む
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
            // Any open or read failure empties the list, so a partly filled list never reaches the
            // caller.
            patch_list.Clear();
         }

         return false;
      }

      /// <summary>
      /// ResourceDictionaryにいあるresourceを「パッチ」で上書き
      /// 
      /// ネストしてたら深堀りして検索する
      /// </summary>
      /// <param name="dictionary"></param>
      /// <param name="key"></param>
      /// <param name="value"></param>
      private static void Patch(ResourceDictionary dictionary, string key, string value)
      {
         //辞書にキーが含まれているなら上書き
         if (dictionary.Contains(key))
         {
            // A key found at this level is overwritten and its merged dictionaries are not
            // searched; otherwise every merged dictionary is searched, so a key present in several
            // siblings is patched in each.
            dictionary[key] = value;
         }
         else
         {
            //辞書内の辞書を探索
            foreach (ResourceDictionary item in dictionary.MergedDictionaries)
            {
               Patch(item, key, value);
            }
         }
      }

      /// <summary>
      /// 翻訳処理を行う
      /// </summary>
      private static void Localize(string Lang)
      {
         //言語
         g_CurrentLang = Lang;

         //エントリーポイント(exe)の設定ファイルを開こうとする
         string[] TestFile;
         string AppFile = Assembly.GetEntryAssembly().Location;
         // For C:\App\App.exe and ja-JP the candidates are C:\App\App_ja-JP.txt then
         // C:\App\App_ja.txt; a name without '-' after its first character yields only the first
         // form.
         string AppPath = Path.GetDirectoryName(AppFile) + @"\" + Path.GetFileNameWithoutExtension(AppFile) + "_";

         //　”_”+言語名+”.txt”を探し開く（例：_ja-JP.txt）
         int i = Lang.IndexOf('-');
         if (0 < i)
         {
            TestFile = new string[] {
                    AppPath + Lang + FileExt,
                    AppPath + Lang.Substring(0, i) + FileExt
                };
         }
         else
         {
            TestFile = new string[] {
                    AppPath + Lang + FileExt
                };
         }

         //パッチ定義を格納する
         List<KeyValue> patch_list = new List<KeyValue>();

         //最初に見つけたロケールを使う
         foreach (string str in TestFile)
         {
            // A failed Load clears the list, so the next candidate starts empty; once a file
            // loads, the remaining candidates are not tried.
            if (Load(str, patch_list))
            {
               foreach (KeyValue item in patch_list)
               {
                  //パッチ適用
                  Patch(Application.Current.Resources, item.Key, item.Value);
               }

               break;
            }
         }
      }

      //横幅を揃えてキーと値を出力する
      private static void Write(StreamWriter writer, string key, string value, int TabWidth, int max)
      {
         writer.Write(key);
         // Writes (max - key.Length - 1) / TabWidth + 1 tabs: with max 12, tab width 4 and a
         // 10-character key that is one tab, which puts the value at column 12.
         for (int i = (max - key.Length - 1) / TabWidth; 0 <= i; i--)
         {
            writer.Write('\t');
         }
         writer.WriteLine(Escape(value));
      }

      //言語ファイル(元)とパッチと比較してマージ後の言語ファイルファイルを作る
      private static void Merge(string Lang, int TabWidth, bool mix)
      {
         //アプリケーションのリソースを取得する
         ResourceDictionary dictionary = Application.Current.Resources;

         //リソース辞書から参照を抜き出す
         List<DictionaryEntry> list = new List<DictionaryEntry>();
         Extract(dictionary, list);

         //ならびかえ
         list.Sort(CompareDictionaryEntry);

         //エントリーポイント(exe)の設定ファイルを開こうとする
         string AppFile = Assembly.GetEntryAssembly().Location;
         string AppPath = Path.GetDirectoryName(AppFile) + @"\" + Path.GetFileNameWithoutExtension(AppFile) + "_" + Lang;

         //ソース言語文字列の最大文字
         int max = ((GetMaxKeyLen(list) + 1) / TabWidth + 1) * TabWidth;

         //言語ファイルにパッチを当てる
         List<KeyValue> patch_list = new List<KeyValue>();

         //マージ後の言語ファイルを作成する
         Stream stream_dst = new FileStream(AppPath + ".marged" + FileExt, FileMode.Create, FileAccess.Write, FileShare.Read);
         try
         {
            // UTF8Encoding(true) writes a byte-order mark; the output file has already been
            // created or truncated before the language file is read.
            StreamWriter writer = new StreamWriter(stream_dst, new UTF8Encoding(true));

            // Keys come from the application's resources in sorted order; a translation replaces
            // the resource text when the language file has that exact key, and keys found only in
            // the language file are not written.
            if (Load(AppPath + FileExt, patch_list))
            {
               for (int i = 0; i < list.Count; i++)
               {
                  string key = (string)list[i].Key;

                  // Mix mode first writes the resource text as a ';' line, which Load later skips
                  // as a comment.
                  if (mix)
                  {
                     //ソース言語を出力
                     Write(writer, ";" + key, (string)list[i].Value, TabWidth, max);
                  }

                  //とりあえず出力する
                  bool found = false;
                  // Linear search of the de-duplicated patch list for an exact, case-sensitive key
                  // match.
                  foreach (KeyValue item in patch_list)
                  {
                     if (item.Key == key)
                     {
                        Write(writer, key, item.Value, TabWidth, max);
                        found = true;
                        break;
                     }
                  }
                  if (!found)
                  {
                     Write(writer, key, (string)list[i].Value, TabWidth, max);
                  }
               }
            }
            else
            {
               //言語ファイルとパッチが両方無いとき、あるいは読み込みに失敗したとき

               for (int i = 0; i < list.Count; i++)
               {
                  if (mix)
                  {
                     //ソース言語を出力
                     Write(writer, ";" + (string)list[i].Key, (string)list[i].Value, TabWidth, max);
                  }

                  //とりあえず出力する
                  Write(writer, (string)list[i].Key, (string)list[i].Value, TabWidth, max);
               }
            }

            //ディスクに書き込み
            writer.Flush();
         }
         finally
         {
            stream_dst.Dispose();
         }
      }

      //Resource(XAML)から言語定義（KeyValuePair）を抜き出す
      private static void Extract(ResourceDictionary dictionary, List<DictionaryEntry> list)
      {
         //キーと値のペアをリストに保存する
         foreach (DictionaryEntry item in dictionary)
         {
            // Only string-valued resources are collected; entries of this dictionary come before
            // those of its merged dictionaries, depth first.
            if (item.Value is string)
            {
               list.Add(item);
            }
         }

         //再起的にもう一度呼び出す
         foreach (ResourceDictionary item in dictionary.MergedDictionaries)
         {
            Extract(item, list);
         }
      }

      private static int GetMaxKeyLen(List<DictionaryEntry> list)
      {
         int max = 0;
         foreach (DictionaryEntry i in list)
         {
            if (max < ((string)i.Key).Length)
            {
               max = ((string)i.Key).Length;
            }
         }
         return max;
      }

      private static int CompareDictionaryEntry(DictionaryEntry a, DictionaryEntry b)
      {
         // Case-insensitive key order, used for the files written by Extract and Merge.
         return string.Compare((string)a.Key, (string)b.Key, true);
      }

      /// <summary>
      /// 全ての言語定義を言語ファイルに書く
      /// </summary>
      private static void Extract(int TabWidth)
      {
         //アプリケーションのリソースを取得する
         ResourceDictionary dictionary = Application.Current.Resources;

         //リソース辞書から参照を抜き出す
         List<DictionaryEntry> list = new List<DictionaryEntry>();
         Extract(dictionary, list);

         //ならびかえ
         list.Sort(CompareDictionaryEntry);

         //エントリーポイント(exe)の設定ファイルを開こうとする
         string AppFile = Assembly.GetEntryAssembly().Location;
         // The file is written beside the executable as <name>_src.txt, replacing any existing
         // file.
         string AppPath = Path.GetDirectoryName(AppFile) + @"\" + Path.GetFileNameWithoutExtension(AppFile) + "_src" + FileExt;

         //横幅を揃えて出力
         int max = (GetMaxKeyLen(list) / TabWidth + 1) * TabWidth;

         Stream stream = new FileStream(AppPath, FileMode.Create, FileAccess.Write, FileShare.Read);
         try
         {
            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(true));
            foreach (DictionaryEntry item in list)
            {
               writer.Write(item.Key);
               for (int i = (max - ((string)item.Key).Length - 1) / TabWidth; 0 <= i; i--)
               {
                  writer.Write('\t');
               }
               writer.WriteLine(Escape((string)item.Value));
            }

            //ディスクに書き込み
            writer.Flush();
         }
         finally
         {
            stream.Dispose();
         }
      }

      /// <summary>
      /// 標準エスケープ
      /// </summary>
      public static string Escape(string text)
      {
         // Each character grows to at most two, so twice the input length is enough capacity.
         StringBuilder sb = new StringBuilder(text.Length * 2);
         foreach (char c in text)
         {
            switch (c)
            {
            // Only line feed, carriage return and backslash are escaped, which keeps each value on
            // a single line that Load reads back through Unescape.
            case '\n'://LineFeed 改行
               sb.Append(@"\n");
               break;
            case '\r'://CarriageReturn 改行
               sb.Append(@"\r");
               break;
            case '\\'://No2ByteCharacter エスケープする文字
               sb.Append(@"\\");
               break;
            default:
               sb.Append(c);
               break;
            }
         }
         return sb.ToString();
      }

      public static string Unescape(string text)
      {
         StringBuilder sb = new StringBuilder(text.Length);
         bool escape = false;
         foreach (char c in text)
         {
            if (escape)
            {
               escape = false;

               switch (c)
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

               // An unknown escape keeps both the backslash and the character, so \t stays as a
               // backslash followed by t.
               default:
                  sb.Append('\\');
                  sb.Append(c);
                  break;
               }
            }
            else
            {
               if ('\\' == c)
               {
                  escape = true;
               }
               else
               {
                  sb.Append(c);
               }
            }
         }

         // A lone backslash at the end of the text is kept as written.
         if (escape)
         {
            sb.Append('\\');
         }

         return sb.ToString();
      }
   }
}
