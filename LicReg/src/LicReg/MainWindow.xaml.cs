/*
 * Registers a license file chosen by the user. At startup the window decrypts a settings file kept
 * next to the executable, using the assembly's public key, and fills its fields from key=value
 * lines. It then loads the server key through LicenseFileReader. When Register is pressed, the
 * chosen file is read, trimmed, checked, and, unless its ID is ignored, stored under
 * machine-scoped DPAPI protection when the store type is file. Success shows a message, starts
 * each configured command and closes the window, so settings must be loaded before any click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Common.Cryptography;

using Common.Utility.License;

using Reg = Common.Utility.Res;
namespace LicReg
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window, IComponentConnector
    {
        /// <summary>
        /// Values for m_StoreType; a StoreType other than File or Registry leaves the field at its
        /// default 0, which selects the file store.
        /// </summary>
        private const int STORETYPE_FILE = 0;
        private const int STORETYPE_REGISTRY = 1;

        /// <summary>
        /// Created at the end of LoadSetting with the key from m_CryptPath, then used by
        /// Button_Register_Click to check each license image.
        /// </summary>
        private Common.Utility.License.LicenseFileReader m_LicReader;
        private string m_CryptPath;
        private string m_StorePath;
        private string m_StoreRegistry;
        private int m_StoreType;
        private string m_Filter;
        private string m_FilePath;
        /// <summary>
        /// Filled from every IgnoreID line; a license whose ID equals one of these exactly is not
        /// stored.
        /// </summary>
        private List<string> m_IgnoreList = new List<string>();
        /// <summary>
        /// Each entry is a SuccessCmd value split on single spaces, with its first part prefixed by
        /// the executable's directory.
        /// </summary>
        private List<string[]> m_SuccessCmdList = new List<string[]>();

        /// <summary>
        /// Filled from the first command-line argument; the window is its own DataContext, so this
        /// property is reachable from bindings.
        /// </summary>
        public string FilePath
        {
            get { return m_FilePath; }
            set { m_FilePath = value; }
        }

        public MainWindow()
        {
            InitializeComponent();
            Common.Windows.AppIcon.SetAppIcon(this);
            // When Notify fires, RestoreSelf brings this window back to normal size and activates
            // it.
            Common.Windows.DuplicateChecker.Default.Notify += new EventHandler(RestoreSelf);
			// Any settings failure, such as a missing .dat file, is shown and ends the
			// application.
			try
			{
				LoadSetting();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, Reg.Str("String_LicenseRegister"), MessageBoxButton.OK, MessageBoxImage.Hand);
				Application.Current.Shutdown();
				return;
			}

			
			
            // Index 0 is the executable path, so index 1 is the first real argument and the only
            // one used.
            string[] cmdline = Environment.GetCommandLineArgs();
            if (cmdline.Length > 1)
            {
                m_FilePath = cmdline[1];
            }
            DataContext = this;
        }

        private void RestoreSelf(object sender, EventArgs e)
        {
            WindowState = WindowState.Normal;
            Activate();
        }

        private void LoadSetting()
        {
            var asm = Assembly.GetEntryAssembly();
            // The trailing backslash lets SuccessCmd program names be appended directly.
            var dir = Path.GetDirectoryName(asm.Location) + @"\";
            Stream inStream;
            // Settings come from a file with the executable's name and a .dat extension, read
            // whole into memory before decrypting.
            using (Stream crypt = new FileStream(Path.ChangeExtension(asm.Location, ".dat"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var buf = new byte[crypt.Length];
                crypt.Read(buf, 0, buf.Length);
                var PubBlobAll = asm.GetName().GetPublicKey();
                // The first 12 bytes of the public key blob are dropped and the rest is handed to
                // Decrypter.
                var PubBlob = new byte[PubBlobAll.Length - 12];
                Array.Copy(PubBlobAll, 12, PubBlob, 0, PubBlob.Length);
                var decrypter = new Decrypter(PubBlob);
                var decoded_buf = decrypter.Decrypt(buf);
                // A null result ends the application without any message.
                if (decoded_buf == null)
                {
                    Application.Current.Shutdown();
                    return;
                }
                inStream = new MemoryStream(decoded_buf);
            }
            try
            {
                // The reader picks the encoding from a byte order mark when one is present.
                StreamReader reader = new StreamReader(inStream, true);
                String str;
                while ((str = reader.ReadLine()) != null)
                {
                    if (str.IndexOf("//") == 0)
                        continue;
                    // Only the first '=' splits, so "StorePath=a=b" gives key StorePath and value
                    // a=b; keys match case-sensitively and unknown keys are skipped.
                    var idx = str.IndexOf('=');
                    if (idx < 0)
                        continue;
                    String key = str.Substring(0, idx);
                    String value = str.Substring(idx + 1);
                    // Repeated single-value keys overwrite earlier ones, while IgnoreID and
                    // SuccessCmd accumulate.
                    switch (key)
                    {
                        case "CryptPath":// パス情報 文字列 サーバキーを定義したパスを指定します。
                            m_CryptPath = DecodePath(value);
                            break;
                        case "StoreType": // 保存先方法 文字列(File Registry)
                            switch (value)
                            {
                                case "File":
                                    m_StoreType = STORETYPE_FILE;
                                    break;
                                case "Registry":
                                    m_StoreType = STORETYPE_REGISTRY;
                                    break;
                            }
                            break;
                        case "StorePath": // 保存先ファイル名指定 パス情報 文字列
                            m_StorePath = DecodePath(value);
                            break;
                        case "StoreRegistry":// 保存先レジストリ名指定   文字列
                            m_StoreRegistry = value;
                            break;
                        case "IgnoreID":// 無視するIDを指定   文字列
                            m_IgnoreList.Add(value);
                            break;
                        case "Filter":
                            m_Filter = value;
                            break;
                        case "SuccessCmd":
                            {
                                // For example "tool.exe /a" becomes the program dir + "tool.exe"
                                // with the argument "/a".
                                var cmd = value.Split(' ');
                                if (cmd.Length > 0)
                                    cmd[0] = dir + cmd[0];
                                m_SuccessCmdList.Add(cmd);
                            }
                            break;
                    }
                }
            }
            finally
            {
                // Disposing in finally releases the decrypted stream even when parsing throws.
                inStream.Dispose();
            }

            m_LicReader = new Common.Utility.License.LicenseFileReader();

            String errorMsg;
            // On failure ImportBlob's message is shown and the application shuts down.
            if (!m_LicReader.ImportBlob(m_CryptPath, out errorMsg))
            {
                MessageBox.Show(this, errorMsg, Reg.Str("String_LicenseRegister"), MessageBoxButton.OK, MessageBoxImage.Hand);
                Application.Current.Shutdown();
                return;
            }
        }
        /// <summary>
        /// Expands a leading %Name% matching an Environment.SpecialFolder name, ignoring case, so
        /// "%ApplicationData%\x\lic.dat" becomes that folder followed by "\x\lic.dat". An unknown
        /// name or unclosed % leaves the path unchanged, and a bare file name is placed next to the
        /// executable.
        /// </summary>
        private static string DecodePath(string path)
        {
            var head = path.IndexOf('%');
            if (head == 0)
            {
                var tail = path.IndexOf('%', 1);
                if (tail > 0)
                {
                    head++;
                    string str = path.Substring(head, tail - head);
                    foreach (Environment.SpecialFolder folder in Enum.GetValues(typeof(Environment.SpecialFolder)))
                    {
                        if (String.Compare(folder.ToString(), str, true) == 0)
                        {
                            // The text after the closing % is appended unchanged, including its
                            // leading separator.
                            return Environment.GetFolderPath(folder) + path.Substring(tail + 1);
                        }

                    }
                }
                return path;
            }
            else if (Path.GetDirectoryName(path) == "")
            {
                return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\" + path;
            }
            else
            {
                return path;
            }
        }
        private void Button_Register_Click(object sender, RoutedEventArgs e)
        {
            String errorMsg;
            // A null image skips to the failure message.
            var buf = LicenseFileReader.GetImage(TextBox_File.Text, out errorMsg);
            if (buf != null)
            {
                // Scanning from the end, finds the start of the last run of zero bytes and cuts
                // the buffer just after it, keeping one zero as the terminator. For example 41 42
                // 00 00 00 becomes 41 42 00, and 41 00 42 becomes 41 00. With no zero byte the
                // buffer stays whole.
                for (int i = buf.Length - 1; i >= 0; i--)
                {
                    if (buf[i] == 0)
                    {
                        if (i <= 0 || buf[i - 1] != 0) // 末尾に続く00は1つだけ残してデータの終端とする
                        {
                            // No resize is needed when the kept zero is already the last byte.
                            if (i != buf.Length - 1)
                                Array.Resize<Byte>(ref buf, i + 1);
                            break;
                        }
                    }
                }
					

                // A null result means the image failed the check and leads to the failure message.
                var ld = m_LicReader.Check(buf, out errorMsg); // データが正しいか確認する
                if (ld != null)
                {
                    var id = ld.ReadString("ID");
                    foreach (String x in m_IgnoreList)
                    {
                        if (x == id) // 無視リストに載っていたら処理を行わない
                        {
                            goto ignoreRegister;
                        }
                    }
                    // The registry store writes nothing here and goes straight to the success
                    // path.
                    switch (m_StoreType)
                    {
                        case STORETYPE_FILE:
                            try
                            {
                                // The GUID's 16 bytes are the DPAPI entropy and are written ahead
                                // of the protected data, so unprotecting needs those first 16
                                // bytes of the file.
                                var guid = Guid.NewGuid(); // 細工された時のためにランダムなguidを加える
                                var seed = guid.ToByteArray();
                                Directory.CreateDirectory(Path.GetDirectoryName(m_StorePath));// ディレクトリを作る
                                // FileMode.Create replaces any license stored earlier.
                                var f = new FileStream(m_StorePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                                try
                                {
                                    // LocalMachine scope lets any account on this machine
                                    // unprotect the data, but no other machine.
                                    buf = System.Security.Cryptography.ProtectedData.Protect(buf, seed, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                                    f.Write(seed, 0, seed.Length);
                                    f.Write(buf, 0, buf.Length);
                                }
                                finally
                                {
                                    f.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                // A write failure is reported and the window stays open without
                                // running the success commands.
                                MessageBox.Show(this, ex.Message, Reg.Str("String_LicenseRegister"), MessageBoxButton.OK, MessageBoxImage.Hand);
                                return; // エラー
                            }
                            goto default;

                        case STORETYPE_REGISTRY:
                        default:
                            MessageBox.Show(this, Reg.Str("Msg_SuccessRegister"), Reg.Str("String_LicenseRegister"), MessageBoxButton.OK, MessageBoxImage.Information);
                            // Commands start in list order; a failed start is swallowed so the
                            // rest still run, and handles are released without waiting for the
                            // processes.
                            foreach (var cmd in m_SuccessCmdList)
                            {
                                try
                                {
                                    System.Diagnostics.Process p;
                                    if (cmd.Length > 1)
                                        p = System.Diagnostics.Process.Start(cmd[0], string.Join(" ", cmd, 1, cmd.Length - 1));
                                    else if (cmd.Length == 1)
                                        p = System.Diagnostics.Process.Start(cmd[0]);
                                    else
                                        continue;
                                    if (p != null)
                                        p.Close();
                                }
                                catch
                                {
                                }
                            }
							
                            Close();
                            return;
                    }
                }
                // ここまで来たら数値が異常だったはず
            }

            // Reached when the file could not be read or failed the check; errorMsg is not shown
            // here.
            MessageBox.Show(this, Reg.Str("Msg_FailRegister"), Reg.Str("String_LicenseRegister"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
// Reached only through the goto when the ID is on the ignore list.
ignoreRegister:
            MessageBox.Show(this, Reg.Str("Msg_IgnoreLicenseFile"), Reg.Str("String_LicenseRegister"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Button_Refer_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = m_Filter;
            dialog.FileName = TextBox_File.Text;
            // A cancelled dialog leaves the text box unchanged.
            if (dialog.ShowDialog(this).Value)
            {
                TextBox_File.Text = dialog.FileName;
            }
        }
        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped file is used.
            var str = (System.String[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            TextBox_File.Text = str[0];
        }
        private void Window_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // Files get a copy cursor and any other data is refused.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }
        private void TextBox_File_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Register stays enabled only while the text names an existing file.
            Button_Register.IsEnabled = File.Exists(TextBox_File.Text);
        }
    }
    /// <summary>
    /// Empty text counts as valid so a blank box shows no error; any other text must name an
    /// existing file.
    /// </summary>
    public class FilePathValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var str = (System.String)value;
            if (str == "" || File.Exists(str))
                return new System.Windows.Controls.ValidationResult(true, null);
            return new System.Windows.Controls.ValidationResult(false,"The directory doesn't exist.");
        }
    }
}
