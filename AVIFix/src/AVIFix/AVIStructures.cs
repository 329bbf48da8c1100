/*
 * Declares the binary layouts of AVI index records and the callback type that reports whether a
 * repair finished successfully.
 */
using System.Runtime.InteropServices;

//
// 参考資料
// https://msdn.microsoft.com/ja-jp/library/ms779636(v=vs.85).aspx
//

namespace AVIFix
{
	#region 構造体
    //AVIスタンダードインデックス
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct AVISTDINDEX{
		/// <summary>
		/// With Pack = 1 the fields sit back to back with no padding: 4+4+2+1+1+4+4+8+4 = 32 bytes.
		/// </summary>
		public uint   fcc;
        public uint   cb;
		public ushort wLongsPerEntry;
		public byte   bIndexSubType;
		public byte   bIndexType;
		public uint   nEntriesInUse;
		public uint   dwChunkId;
        public ulong  qwBaseOffset;
		public uint   dwReserved_3;
	};

    //古いAVI用インデックスエントリ
	public struct OldIndexEntry
	{
		public uint dwChunkId;
		public uint dwFlags;
		public uint dwOffset;
		public uint dwSize;
	};

	//スーパーインデックス用インデックスエントリ
	public struct SuperIndexEntry
	{
		public ulong qwOffset;
		public uint  dwSize;
		public uint  dwDuration;
	};
	#endregion

	#region イベント定義
	public delegate void CompleteProcessEvent(bool success);
	#endregion

}
