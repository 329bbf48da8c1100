/*
 * Declares the managed side of a native conversion and playback component: COM interfaces for the
 * converter, the player, the frame grabber and the stream reader that feeds them, plus the enums
 * and structures passed across that boundary. The player and the grabber take a reader through
 * BindStream and are then driven by start, pause, stop and position calls. The converter runs
 * through Process and reports its counters through GetProcessState. The values and layouts here
 * cross into native code, so they must keep their numbers and field order.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RawCapConv
{
    #region 構造体
    /// <summary>
    /// Win32 BITMAPINFOHEADER (40 bytes): the frame format that the strf chunk and GetFormat hold.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>
    /// AVIの情報を保持する
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct AVIMAINHEADER
    {
        /// <summary>
        /// Sixteen 32-bit fields packed with no padding give a 64-byte layout. dwMicroSecPerFrame
        /// holds the frame period, for example 33333 for 30 frames per second.
        /// </summary>
        public uint fcc;
        /// <summary>
        /// 構造体サイズ
        /// </summary>
        public uint cb;
        /// <summary>
        /// 1fレートのマイクロ秒
        /// </summary>
        public uint dwMicroSecPerFrame;
        /// <summary>
        /// 最大データ転送レート
        /// </summary>
        public uint dwMaxBytesPerSec;
        /// <summary>
        /// パディング配置とフレームサイズ
        /// </summary>
        public uint dwPaddingGranularity;
        /// <summary>
        /// <b>AVIF_HASINDEX</b>: <br/>
        /// AVIファイルに、ファイル先頭と末尾のフレーム位置を示すインデックスが含まれている。<br/>
        /// <b>AVIF_MUSTUSEINDEX</b>: <br/>
        /// インターリーブ形式にかかわらず、アプリケーションがインデックスを使用してフレームを決定しなければならない。<br/>
        /// <b>AVIF_ISINTERAEAVED</b>: <br/>
        /// ファイルはビデオとオーディオをインターリーブしている。<br/>
        /// <b>AVIF_TRUSTCKTYPE</b>: <br/>
        /// インデックス中のAVIF_KEYFRAMEフラグを使用して使用して、フレームがキーフレームかどうかを判断する。<br/>
        /// <b>AVIF_WAS_CAPTUREFILE</b>: <br/>
        /// ファイルは、リアルタイムビデオキャプチャのために特別に割り当てられた。
        /// </summary>
        public uint dwFlags;
        /// <summary>
        /// ファイル中のデータの総フレーム数
        /// </summary>
        public uint dwTotalFrames;
        /// <summary>
        /// 不正確なインターリーブ再生を避けるためにオーディオデータの前に挿入されるフレーム数
        /// </summary>
        public uint dwInitialFrames;
        /// <summary>
        /// ファイルに含まれているストリームの種類の数<br/>
        /// (例：オーディオストリームとビデオストリームは2つ)
        /// </summary>
        public uint dwStreams;
        /// <summary>
        /// 最大のチャンクの最小限のバッファサイズ
        /// </summary>
        public uint dwSuggestedBufferSize;
        /// <summary>
        /// フレームの幅
        /// </summary>
        public uint dwWidth;
        /// <summary>
        /// フレームの高さ
        /// </summary>
        public uint dwHeight;
        /// <summary>
        /// 予約
        /// </summary>
        public uint dwReserved0;
        /// <summary>
        /// 予約
        /// </summary>
        public uint dwReserved1;
        /// <summary>
        /// 予約
        /// </summary>
        public uint dwReserved2;
        /// <summary>
        /// 予約
        /// </summary>
        public uint dwReserved3;
    }
    #endregion

    /// <summary>
    /// コンバート オプション
    /// </summary>
    [Flags]
    public enum CompressMode : uint
    {
        /// <summary>none</summary>
        None = 0,
        /// <summary>RGB24</summary>
        RGB24 = 1,
        /// <summary>
        /// The plain modes 1 to 4 are values, not single bits, so YUV410 equals RGB24 combined with
        /// YUV420. Compare the mode's low part to test for them rather than using HasFlag.
        /// </summary>
        YUV420 = 2,
        YUV410 = 3,
        YUV24 = 4,
        /// <summary>圧縮</summary>
        Compress = 0x10000000,
        /// <summary>ビットマップを下から上に格納</summary>
        BottomUp = 0x20000000,
        /// <summary>
        /// These are further bits above the Mask range, so they combine with a format without
        /// changing it.
        /// </summary>
        Compress2 = 0x40000000,
        Compress4 = 0x08000000,
        /// <summary>16bit アライメント</summary>
        Align16 = 0x01000000,
        /// <summary>ARGB8888</summary>
        A8R8G8B8 = (uint)D3DFORMAT.D3DFMT_A8R8G8B8,
        /// <summary>RGB8888</summary>
        X8R8G8B8 = (uint)D3DFORMAT.D3DFMT_X8R8G8B8,
        /// <summary>R5G6B5</summary>
        R5G6B5 = (uint)D3DFORMAT.D3DFMT_R5G6B5,
        /// <summary>RGB555</summary>
        X1R5G5B5 = (uint)D3DFORMAT.D3DFMT_X1R5G5B5,
        /// <summary>ARGB1555</summary>
        A1R5G5B5 = (uint)D3DFORMAT.D3DFMT_A1R5G5B5,
        /// <summary>ARGB2101010</summary>
        A2R10G10B10 = (uint)D3DFORMAT.D3DFMT_A2R10G10B10,
        /// <summary>モードの下位ビットマスク</summary>
        Mask = 0x0000ffff,
        /// <summary>
        /// FORCE_DWORD is int.MaxValue, a ceiling and not a mode. Mask keeps the low 16 bits, so
        /// A8R8G8B8 combined with Compress is 0x10000015, and masking returns 21, the Direct3D
        /// format.
        /// </summary>
        FORCE_DWORD = 0x7fffffff,
    };

    /// <summary>
    /// Direct3D のピクセルフォーマット
    /// </summary>
    [Obfuscation(Exclude = true)]
    public enum D3DFORMAT : uint
    {
        /// <summary>不明な形式</summary>
        D3DFMT_UNKNOWN = 0,
        /// <summary>R(8)G(8)B(8)</summary>
        D3DFMT_R8G8B8 = 20,
        /// <summary>A(8)R(8)G(8)B(8)</summary>
        D3DFMT_A8R8G8B8 = 21,
        /// <summary>X(8)R(8)G(8)B(8)</summary>
        D3DFMT_X8R8G8B8 = 22,
        /// <summary>R(5)G(6)B(5)</summary>
        D3DFMT_R5G6B5 = 23,
        /// <summary>X(1)R(5)G(5)B(5)</summary>
        D3DFMT_X1R5G5B5 = 24,
        /// <summary>A(1)R(5)G(5)B(5)</summary>
        D3DFMT_A1R5G5B5 = 25,
        /// <summary>A(4)R(4)G(4)B(4)</summary>
        D3DFMT_A4R4G4B4 = 26,
        /// <summary>R(3)G(3)B(2)</summary>
        D3DFMT_R3G3B2 = 27,
        /// <summary>A8</summary>
        D3DFMT_A8 = 28,
        /// <summary>A(8)R(3)G(3)B(2)</summary>
        D3DFMT_A8R3G3B2 = 29,
        /// <summary>X(4)R(4)G(4)B(4)</summary>
        D3DFMT_X4R4G4B4 = 30,
        /// <summary>A(2)B(10)G(10)R(10)</summary>
        D3DFMT_A2B10G10R10 = 31,
        /// <summary>A(8)B(8)G(8)R(8)</summary>
        D3DFMT_A8B8G8R8 = 32,
        /// <summary>X(8)B(8)G(8)R(8)</summary>
        D3DFMT_X8B8G8R8 = 33,
        /// <summary>G(16)R(16)</summary>
        D3DFMT_G16R16 = 34,
        /// <summary>A(2)R(10)G(10)B(10)</summary>
        D3DFMT_A2R10G10B10 = 35,
        /// <summary>A(16)B(16)G(16)R(16):</summary>
        D3DFMT_A16B16G16R16 = 36,

        /// <summary>A(8)P(8)</summary>
        D3DFMT_A8P8 = 40,
        /// <summary>P(8)</summary>
        D3DFMT_P8 = 41,

        /// <summary>L(8)</summary>
        D3DFMT_L8 = 50,
        /// <summary>A(8)L(8)</summary>
        D3DFMT_A8L8 = 51,
        /// <summary>A(4)L(4)</summary>
        D3DFMT_A4L4 = 52,

        /// <summary>V(8)U(8)</summary>
        D3DFMT_V8U8 = 60,
        /// <summary>L(6)V(5)U(5)</summary>
        D3DFMT_L6V5U5 = 61,
        /// <summary>X(8)L(8)V(8)U(8)</summary>
        D3DFMT_X8L8V8U8 = 62,
        /// <summary>Q(8)W(8)V(8)U(8)</summary>
        D3DFMT_Q8W8V8U8 = 63,
        /// <summary>V(16)U(16)</summary>
        D3DFMT_V16U16 = 64,
        /// <summary>A(2)W(10)V(10)U(10)</summary>
        D3DFMT_A2W10V10U10 = 67,

        /// <summary>
        /// These values are not listed in numeric order (D3DFMT_L16 is 81 and comes after 85), so a
        /// value cannot be inferred from its position.
        /// </summary>
        D3DFMT_D16_LOCKABLE = 70,
        D3DFMT_D32 = 71,
        D3DFMT_D15S1 = 73,
        D3DFMT_D24S8 = 75,
        D3DFMT_D24X8 = 77,
        D3DFMT_D24X4S4 = 79,
        D3DFMT_D16 = 80,
        D3DFMT_D32F_LOCKABLE = 82,
        D3DFMT_D24FS8 = 83,
        D3DFMT_D32_LOCKABLE = 84,
        D3DFMT_S8_LOCKABLE = 85,
        D3DFMT_L16 = 81,

        D3DFMT_VERTEXDATA = 100,
        D3DFMT_INDEX16 = 101,
        D3DFMT_INDEX32 = 102,

        D3DFMT_Q16W16V16U16 = 110,
        D3DFMT_R16F = 111,
        D3DFMT_G16R16F = 112,
        D3DFMT_A16B16G16R16F = 113,

        D3DFMT_R32F = 114,
        D3DFMT_G32R32F = 115,
        D3DFMT_A32B32G32R32F = 116,

        D3DFMT_CxV8U8 = 117,

        D3DFMT_A1 = 118,
        D3DFMT_A2B10G10R10_XR_BIAS = 119,

        D3DFMT_BINARYBUFFER = 199,
    }

    /// <summary>
    /// フィルタの状態
    /// </summary>
    public enum FilterState : int
    {
        State_Stopped = 0,
        State_Paused = 1,
        State_Running = 2,
        /// <summary>
        /// FORCE_DWORD is a ceiling, not a state that GetState reports.
        /// </summary>
        FORCE_DWORD = 0x7fffffff,
    }

    /// <summary>
    /// コンバータ インターフェイス
    /// </summary>
    [Guid("DD6CF92D-601B-457f-9430-96B2D8C9BCFC"), System.Runtime.InteropServices.InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRCConverter
    {
        /// <summary>
        /// Methods are bound by their slot after IUnknown, so the declaration order must match the
        /// native interface. A failing HRESULT becomes a COMException, while ret carries the call's
        /// own result.
        /// </summary>
        void Process(IntPtr CancelEvent, out uint ret);
        void GetProcessState(out long Current, out long Max);
    }

    /// <summary>
    /// プレーヤー インターフェイス
    /// </summary>
    [Guid("28F48A15-E8E6-487d-8E36-A9E5FBD48123"), System.Runtime.InteropServices.InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRCPlayer
    {
        /// <summary>
        /// The first eight methods match IRCSampleGrabber in name and order, but each interface has
        /// its own GUID and slots. Each out bool marshals as a 4-byte Win32 BOOL by default.
        /// </summary>
        void BindStream(IRCStreamReader stream, out bool ret);
        void GetState(int msTimeout, out FilterState pfs, out bool ret);
        void Start(out bool ret);
        void Stop(out bool ret);
        void Pause(out bool ret);
        void GetStopPosition(out long pStop, out bool ret);
        void GetCurrentPosition(out long pCurrent, out bool ret);
        void SetPosition(long pos, out bool ret);
        void SetWindow(IntPtr wnd, out bool ret);
        /// <summary>
        /// rect is passed by reference in the sequential four-int RECT layout. DrawWindow returns
        /// no success flag.
        /// </summary>
        void UpdateDrawArea(ref RECT rect);
        void DrawWindow();
        void GetAudioVolume(out int volume, out bool ret);
        void SetAudioVolume(int volume, out bool ret);
    }

    /// <summary>
    /// サンプルグラバー インターフェイス
    /// </summary>
    [Guid("A5FD5A74-9AE7-40ce-9DA9-92076632BC6E"), System.Runtime.InteropServices.InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRCSampleGrabber
    {
        void BindStream(IRCStreamReader stream, out bool ret);
        void GetState(int msTimeout, out FilterState pfs, out bool ret);
        void Start(out bool ret);
        void Stop(out bool ret);
        void Pause(out bool ret);
        void GetStopPosition(out long pStop, out bool ret);
        void GetCurrentPosition(out long pCurrent, out bool ret);
        void SetPosition(long pos, out bool ret);
        void GetFormat(out BITMAPINFOHEADER bi, out bool ret);
        /// <summary>
        /// buf is a raw pointer, so the caller owns that memory and must keep it valid and fixed in
        /// place for the whole wait. width, height, bits and pitch describe it to the grabber.
        /// </summary>
        void WaitForSample(IntPtr buf, int width, int height, int bits, int pitch, UInt32 timeout, out bool ret);
    }

    /// <summary>
    /// ストリームリーダー インターフェイス
    /// </summary>
    [Guid("E41F8701-75BB-4c3c-8797-98730FB2E93F"), System.Runtime.InteropServices.InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRCStreamReader
    {
        /// <summary>
        /// A managed class that implements this interface can be passed to BindStream, and native
        /// code then calls it through a COM callable wrapper. Every result comes back through out
        /// parameters.
        /// </summary>
        void CanRead(out bool ret);
        void Seek(long offset, uint dwMoveMethod, out bool ret);
        void Read(IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, out bool ret);
        void GetLength(out long ret);
        void GetPosition(out long ret);
    }

    /// <summary>
    /// エラー コード
    /// </summary>
    public enum RCSRError : int
    {
        Success = 0,
        ArrayID = 1,
        ArrayCount = 2,
        ArrayNumber = 3,
        Duplication = 4,
        ArrayFile = 5,
        Index = 6,
        Range = 7,
        /// <summary>
        /// Codes 1 to 7 form one group, and Operation and Exception begin a separate range at
        /// 0x100.
        /// </summary>
        Operation = 0x100,
        Exception = 0x101,
        FORCE_DWORD = 0x7fffffff,
    };

    /// <summary>
    /// 範囲
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// right and bottom are edges, not sizes, as in a Win32 RECT; with left 10 and right 110,
        /// the width is 100.
        /// </summary>
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
