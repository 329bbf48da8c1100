/*
 * Records unhandled exceptions of a WPF application in a text log and tells the user where to find
 * it. The log sits beside the executable, or in a folder set with SetDir. Install attaches
 * ThreadException to the dispatcher's unhandled-exception event. The report is built as labelled
 * sections and passed to Append, which adds a timestamp header and appends it to <exe
 * name>_log.txt. A named mutex derived from the executable path serializes appends across
 * processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Common.Debug
{
    public class Log
    {
        /// <summary>
        /// Declared before g_Hash and g_dir because static initializers run in text order and both
        /// of them read this path.
        /// </summary>
        static string g_SelfPath = Assembly.GetEntryAssembly().Location;
        static string g_Hash = InitHash();
        static string g_dir = Path.GetDirectoryName(g_SelfPath);

        /// <summary>
        /// Hashes the UTF-16 bytes of the executable path with SHA-1 and renders the 20 bytes as 40
        /// lowercase hex digits, giving a mutex name that is the same for every process started
        /// from the same path.
        /// </summary>
        static string InitHash()
        {
            byte[] Data = Encoding.Unicode.GetBytes(g_SelfPath);
            SHA1Managed Sha = new SHA1Managed();
            Sha.Initialize();
            Data = Sha.ComputeHash(Data);
            Sha.Clear();

            StringBuilder Hex = new StringBuilder();
            foreach (byte b in Data)
            {
                Hex.Append(b.ToString("x2"));
            }
            return "Common.Debug.Log_" + Hex.ToString();
        }

        public static void Install()
        {
            Application.Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(ThreadException);
        }

        /// <summary>
        /// Changes the folder for all later log writes; the file name is still derived from the
        /// executable.
        /// </summary>
        public static void SetDir(string dir)
        {
            g_dir = dir;
        }

        /// <summary>
        /// e.Handled is not set, so after logging, the dispatcher's normal handling of the
        /// exception continues.
        /// </summary>
        static void ThreadException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ThreadException(e.Exception);
        }

        public static void ThreadException(Exception e)
        {
            // Everything is wrapped in a try with an empty catch, so a failure while reporting
            // never raises a second exception out of the handler.
            try
            {
                StringBuilder Text = new StringBuilder();
                Text.AppendLine("[Module]");
                Version Ver = Assembly.GetEntryAssembly().GetName().Version;
                // Shows the major, minor and revision numbers; the build number is left out.
                Text.AppendLine(string.Format("{0} {1}.{2}.{3}", Path.GetFileName(g_SelfPath), Ver.Major, Ver.Minor, Ver.Revision));
                Text.AppendLine();
                Text.AppendLine("[Process]");
                Text.AppendLine(string.Format("ID: {0}", Process.GetCurrentProcess().Id));
                Text.AppendLine();
                Text.AppendLine("[Thread]");
                Text.AppendLine(string.Format("{0} ({1})", Thread.CurrentThread.Name, Thread.CurrentThread.ManagedThreadId));
                Text.AppendLine();
                Text.AppendLine("[Error Message]");
                Text.AppendLine(e.Message);
                Text.AppendLine();
                Text.AppendLine("[StackInfo]");
                Text.AppendLine(e.StackTrace);
                Text.AppendLine();
                Append(Text.ToString());

                // Placeholder {1} is the executable path and {0} the log file, so the argument
                // order differs from where each appears in the text.
                MessageBox.Show(string.Format("The exception was generated in \"{1}\".\r\nRefer to \"{0}\" for details. ", GetLogFileName(), g_SelfPath),
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
            catch
            {
            }
        }

        static string GetLogFileName()
        {
            return g_dir + "\\" + Path.GetFileNameWithoutExtension(g_SelfPath) + "_log.txt";
        }

        public static void Append(string text)
        {
            // A new handle to the shared named mutex is opened on each call and closed in the
            // outer finally; the inner finally releases ownership only after WaitOne has returned.
            Mutex Lock = new Mutex(false, g_Hash);
            try
            {
                Lock.WaitOne();
                try
                {
                    StringBuilder Text = new StringBuilder();
                    Text.Append("=== ");
                    Text.Append(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    Text.AppendLine(" ===");
                    Text.AppendLine(text);

                    Stream stream;
                    try
                    {
                        string FileName = GetLogFileName();
                        Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                        stream = new FileStream(FileName, FileMode.Append, FileAccess.Write);
                    }
                    catch
                    {
                        // If the log cannot be opened, the entry is dropped; the enclosing finally
                        // still releases the mutex.
                        return;
                    }

                    try
                    {
                        // The UTF-8 byte order mark is written only into an empty file, so it
                        // stays at the start and is not repeated between entries.
                        if (stream.Length == 0)
                        {
                            byte[] Bom = new byte[] { 0xEF, 0xBB, 0xBF };
                            stream.Write(Bom, 0, Bom.Length);
                        }
                        StreamWriter Writer = new StreamWriter(stream, Encoding.UTF8);
                        Writer.Write(Text.ToString());
                        Writer.Flush();
                    }
                    finally
                    {
                        stream.Dispose();
                    }
                }
                finally
                {
                    Lock.ReleaseMutex();
                }
            }
            finally
            {
                Lock.Close();
            }
        }
    }
}
