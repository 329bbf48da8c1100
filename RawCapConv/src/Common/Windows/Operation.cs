using System.Diagnostics;

namespace Common.Windows
{
    /// <summary>
    /// Operations on Windows itself.
    /// </summary>
    public class Operation
    {
        /// <summary>
        /// Shuts Windows down at once.
        /// </summary>
        public static void ShutdownPC()
        {
            var info = new ProcessStartInfo("shutdown.exe", "/s /t 0");
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            Process.Start(info);
        }
    }
}
