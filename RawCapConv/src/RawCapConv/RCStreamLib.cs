using System;
using System.Runtime.InteropServices;

namespace RawCapConv
{
    /// <summary>
    /// Entry points of the native engine, RCStreamLib.dll. Every call returns whether it succeeded;
    /// the objects come back as COM objects, which the callers release with
    /// Marshal.ReleaseComObject.
    /// </summary>
    public static class RCStreamLib
    {
        private const string DllName = "RCStreamLib.dll";

        /// <summary>
        /// Recognises one file of a recording: id is the recording's, part the file's part number
        /// and parts the recording's number of parts.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        public static extern bool RawCap_CheckStream(string path, out Guid id, out uint part, out uint parts, out uint l, out uint w);

        /// <summary>Reads the files of a recording, in part order, as one stream.</summary>
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        public static extern bool RawCap_CreateRCStream([In] string[] files, int count, out IRCStreamReader stream);

        [DllImport(DllName, CharSet = CharSet.Unicode)]
        public static extern bool RawCap_CreateConverter(IRCStreamReader stream, string file, out IRCConverter converter);

        [DllImport(DllName)]
        public static extern bool RawCap_CreateRCSampleGrabber(out IRCSampleGrabber grabber);

        [DllImport(DllName)]
        public static extern bool RawCap_CreateRCPlayer(out IRCPlayer player);

        [DllImport(DllName, CharSet = CharSet.Unicode)]
        public static extern bool RawCap_CodecDescFromFCC(uint fcc, out string desc);
    }
}
