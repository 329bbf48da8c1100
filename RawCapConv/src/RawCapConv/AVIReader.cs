/*
 * Reads the header chunks of an OpenDML AVI file from a seekable stream and keeps the stream
 * timing values, the raw format block and a list of each frame's absolute offset and size. The
 * constructor runs WalkChunk, which checks a fixed RIFF, hdrl, avih, strl, strh, strf and indx
 * sequence and follows the super index to each standard index. It then runs InitDescription, which
 * decodes width, height and codec from the format block into a text description. Both steps share
 * m_Stream's position, so each one seeks before it reads. A stream that breaks the expected layout
 * makes the constructor throw.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RawCapConv {
	public class AVIReader {
		#region Init Only

		private Stream						m_Stream;				//入力ストリーム
		/// <summary>
		/// Filled by WalkChunk in index order, one entry per standard index entry; null or empty
		/// makes IsBroken true.
		/// </summary>
		private List<AVIReaderPointer>		m_FrameIndex;			//フレームデータの位置とサイズ一覧

		#endregion
		#region avih, strh

		private uint				m_fccHandler;
		private uint				m_Scale;
		private uint				m_Rate;

		/// <summary>
		/// Taken from strh and also used to cap the initial capacity of m_FrameIndex.
		/// </summary>
		private uint				m_Length;

		#endregion
		#region BITMAPINFOHEADER

		/// <summary>
		/// Holds the whole strf payload, which is at least as large as BITMAPINFOHEADER and may
		/// carry extra bytes after it.
		/// </summary>
		private byte[]				m_Format;

		//------------------

		private uint				m_CodecFCC;				//圧縮方法のFCC
		private string				m_VideoFormat;			//ビデオフォーマット情報
		private int					m_Width;				//ビデオフレーム幅
		private int					m_Height;				//ビデオフレーム高さ

		/// <summary>
		/// Assigned only for the "xtor" codec; other codecs leave the default value.
		/// </summary>
		private CompressMode		m_CompressMode;			//圧縮情報

		#endregion

		//------------------

		/// <summary>メディア総サイズ</summary>
		private long				m_MediaSize;

		//------------------

		/// <summary>メディアサイズを取得する</summary>
		public long MediaSize {
			get{ return m_MediaSize; }
		}
		/// <summary>ビデオフォーマット情報を取得する</summary>
		public string VideoFormat {
			get{ return m_VideoFormat; }
		}
		/// <summary>ビデオ幅取得</summary>
		public int VideoWidth {
			get{ return m_Width; }
		}
		/// <summary>ビデオ高さ取得</summary>
		public int VideoHeight {
			get{ return m_Height; }
		}

		/// <summary>strh の Scale 取得</summary>
		public uint Scale {
			get{ return m_Scale; }
		}
		/// <summary>strh の Rate 取得</summary>
		public uint Rate {
			get{ return m_Rate; }
		}
		/// <summary>strh の Length 取得</summary>
		public uint Length {
			get{ return m_Length; }
		}

		/// <summary>BITMAPINFOHEADER の取得</summary>
		public byte[] Format {
			get{ return m_Format; }
		}

		/// <summary>圧縮方法を取得</summary>
		public uint CodecFCC {
			get{ return m_CodecFCC; }
		}

		//------------------

		/// <summary>再生可能なファイルか判定する</summary>
		public bool IsBroken {
			get{
				// WalkChunk can succeed with no index entries, so a stream that opens without an
				// exception can still report true here.
				return m_FrameIndex == null || m_FrameIndex.Count == 0;
			}
		}

		//------------------

		//FOURCC ID
		private uint	ckid_RIFF	= GetFOURCC( "RIFF" );
		private uint	ckid_LIST	= GetFOURCC( "LIST" );
		private uint	ckid_AVI	= GetFOURCC( "AVI " );
		private uint	ckid_AVIX	= GetFOURCC( "AVIX" );
		private uint	ckid_hdrl	= GetFOURCC( "hdrl" );
		private uint	ckid_avih	= GetFOURCC( "avih" );
		private uint	ckid_strl	= GetFOURCC( "strl" );
		private uint	ckid_strh	= GetFOURCC( "strh" );
		private uint	ckid_strf	= GetFOURCC( "strf" );
		private uint	ckid_indx	= GetFOURCC( "indx" );

		#region FrameIndex

		//フレームデータの位置とサイズ
		struct AVIReaderPointer {
			/// <summary>
			/// Absolute file position, built as the standard index base offset plus the entry
			/// offset.
			/// </summary>
			public	long	Offset;
			public	long	Size;
			public override string ToString() {
				return string.Format( "{0:X8} {1:X8}", Offset, Size );
			}
		}

		#endregion

		#region Init

		public AVIReader( Stream stream ) {
			m_Stream		= stream;

			//ブロックを走査する
			if ( !WalkChunk() ) {
				// Callers get no partial reader; any layout mismatch in WalkChunk ends
				// construction here.
				throw new ApplicationException( "Invalid Stream" );
			}

			//AVI 情報一覧
			InitDescription();

			//メディアサイズ
			m_MediaSize		= stream.Length;
		}
		private bool WalkChunk() {
			// br is not disposed, because disposing a BinaryReader closes its stream by default,
			// and InitDescription still reads m_Stream.
			BinaryReader	br = new BinaryReader( m_Stream );
			
			//起点に移動
			m_Stream.Seek( 0, SeekOrigin.Begin );

			//RIFFファイルブロック (0+4=4byte)
			if ( ckid_RIFF != br.ReadUInt32() ) {
				return false;
			}
			// The RIFF size is skipped; the end of the file is judged by m_Stream.Length instead.
			br.ReadUInt32();			//allsize(4+4=8byte)
			if ( ckid_AVI != br.ReadUInt32() ) {
				return false;
			}

			//リストブロック(hdrl) (12+4+4=20byte)
			if ( ckid_LIST != br.ReadUInt32() ) {
				return false;
			}
			uint	hdrl_size = br.ReadUInt32();
			if ( ckid_hdrl != br.ReadUInt32() ) {
				return false;
			}

			//avihブロック
			if ( ckid_avih != br.ReadUInt32() ) {
				return false;
			}
			uint	avih_size = br.ReadUInt32();

			//AVIMAINHEADER (32+4+56)

			//swach
			m_Stream.Seek( avih_size, SeekOrigin.Current );

			//strl LISTブロック
			if ( ckid_LIST != br.ReadUInt32() ) {
				return false;
			}
			// Only the first stream list is read, so its strh and strf must describe the video
			// stream.
			br.ReadUInt32();
			if ( ckid_strl != br.ReadUInt32() ) {
				return false;
			}

			//strh
			if ( ckid_strh != br.ReadUInt32() ) {
				return false;
			}
			uint	strh_size = br.ReadUInt32();

			//AVIStreamHeader (92+4+68)
			m_Stream.Seek( 4, SeekOrigin.Current );
			m_fccHandler = br.ReadUInt32();

			m_Stream.Seek( 12, SeekOrigin.Current );
			m_Scale		= br.ReadUInt32();
			m_Rate		= br.ReadUInt32();

			m_Stream.Seek( 4, SeekOrigin.Current );
			m_Length	= br.ReadUInt32();

			//swach
			m_Stream.Seek( strh_size - 36, SeekOrigin.Current );

			//strf
			if ( ckid_strf != br.ReadUInt32() ) {
				return false;
			}
			uint	strf_size = br.ReadUInt32();
			// The lower bound lets InitDescription marshal a full BITMAPINFOHEADER out of
			// m_Format, and the upper bound stops ReadBytes from being asked for more than the
			// file holds.
			if ( strf_size < Marshal.SizeOf( typeof(BITMAPINFOHEADER) ) || strf_size > m_Stream.Length - m_Stream.Position ) {
				return false;
			}

			//BITMAPINFOHEADER (160+4+40)
			m_Format	= br.ReadBytes( (int)strf_size );
			if ( m_Format.Length != strf_size ) {
				return false;
			}

			//indx
			if ( ckid_indx != br.ReadUInt32() ) {
				// The indx chunk must follow strf directly; any other chunk there makes the walk
				// fail.
				return false;
			}
			// Skips the indx chunk size, wLongsPerEntry, bIndexSubType and bIndexType.
			m_Stream.Seek( 8, SeekOrigin.Current );

			//AVISUPERINDEX (208+4+AVIINDEXENTRY*nEntriesInUse)
			uint	nEntriesInUse = br.ReadUInt32();
			// Skips dwChunkId and the three reserved dwords so the reads start at the first super
			// index entry.
			m_Stream.Seek( 16, SeekOrigin.Current );
			// Each super index entry takes 16 bytes, so a count larger than the remaining bytes /
			// 16 is rejected before the loop.
			if ( nEntriesInUse > ( m_Stream.Length - m_Stream.Position ) / 16 ) {
				return false;
			}

			List<long>	IndexOffsetList = new List<long>();
			while ( nEntriesInUse > 0 ) {
				nEntriesInUse--;
				IndexOffsetList.Add( br.ReadInt64() );

				//AVISTDINDEX (232+4+AVISTDINDEXENTRY*nEntriesInUse)
				m_Stream.Seek( 8, SeekOrigin.Current );
			}

			//-----

			long	capacity = Math.Min( (long)m_Length, m_Stream.Length / 8 );
			// The capacity is no larger than the number of 8-byte entries the file could hold, and
			// it is clamped to int range before the cast.
			m_FrameIndex		= new List<AVIReaderPointer>( (int)Math.Min( capacity, (long)int.MaxValue ) );

			//ブロックから動画フレームの位置とサイズを取得
			foreach ( long pos in IndexOffsetList ) {
				// 32 bytes is the standard index header size: 8 for the chunk header and 24 for
				// the fields that follow.
				if ( pos < 0 || pos > m_Stream.Length - 32 ) {
					return false;
				}
				// pos + 12 passes the chunk id, the chunk size, wLongsPerEntry, bIndexSubType and
				// bIndexType and lands on nEntriesInUse.
				m_Stream.Seek( pos + 12, SeekOrigin.Begin );

				//AVISTDINDEX, {movi}
				nEntriesInUse = br.ReadUInt32();	//(nEntriesInUse)
				// Skips dwChunkId, and the later seek skips dwReserved after qwBaseOffset.
				m_Stream.Seek( 4, SeekOrigin.Current );
				
				long		baseOffset 	= br.ReadInt64();
				m_Stream.Seek( 4, SeekOrigin.Current );
				// Each standard entry is 8 bytes: a dwOffset and a dwSize.
				if ( nEntriesInUse > ( m_Stream.Length - m_Stream.Position ) / 8 ) {
					return false;
				}

				//AVISTDINDEXENTRY
				while ( nEntriesInUse > 0 ) {
					nEntriesInUse--;

					//フレームデータの位置とサイズ
					AVIReaderPointer	map;
					// Entry offsets are relative to the base offset of their own standard index. The
					// size's top bit marks a delta frame and is not part of the size.
					map.Offset 	= baseOffset + br.ReadUInt32();
					// For example, a stored 0x80001000 gives a Size of 0x1000.
					map.Size	= br.ReadUInt32() & 0x7FFFFFFF;

					m_FrameIndex.Add( map );
				}
			}

			// An index with no entries still returns true; IsBroken reports that case.
			return true;
		}

		//動画情報を取得
		unsafe private void InitDescription() {
			// Depends on WalkChunk having filled m_Format and m_FrameIndex, so the constructor
			// calls it after WalkChunk succeeds.
			BITMAPINFOHEADER	bh = new BITMAPINFOHEADER();
			fixed( byte* pFormat = m_Format ) {
				bh = (BITMAPINFOHEADER)Marshal.PtrToStructure( (IntPtr)pFormat, typeof(BITMAPINFOHEADER) );
			}
			m_Width			= bh.biWidth;
			m_Height		= bh.biHeight;
			m_CodecFCC		= bh.biCompression;

			//Dxtoryフォーマットか判定
			if ( m_CodecFCC == GetFOURCC( "xtor" ) ) {
				//ビデオフォーマット
				if ( bh.biClrImportant != 0 ) {
					//BITMAPINFOHEADER から取れる
					m_CompressMode	= (CompressMode)bh.biClrImportant;
				} else {
					//バグっているバージョンは DXBitmapPreamble から取る
					for ( int i=0; i<m_FrameIndex.Count; i++ ) {
						// When biClrImportant is zero, the mode comes from the first 4 bytes of
						// the first frame whose Size is at least 4. If no frame qualifies or the
						// read comes up short, the mode keeps its default.
						if ( m_FrameIndex[ i ].Size >= 4 ) {
							byte[]		data = new byte[ 4 ];
							m_Stream.Seek( m_FrameIndex[ i ].Offset, SeekOrigin.Begin );
							if ( m_Stream.Read( data, 0, 4 ) != 4 ) {
								//読み取れなかった
								break;
							}

							m_CompressMode	= (CompressMode)BitConverter.ToUInt32( data, 0 );
							break;
						}
					}
				}

				//説明追加
				m_VideoFormat = "Dxtory Codec " + ToString( m_CompressMode );
			} else {
				//Dxtory圧縮ではないのでFOURCCを取得する
				string	fcc;
				// The lookup tries biCompression first and the strh handler second. If both fail,
				// the four raw bytes of biCompression are shown as ASCII.
				if ( RCStreamLib.RawCap_CodecDescFromFCC( m_CodecFCC, out fcc ) ) {
					m_VideoFormat = fcc;
				} else if ( RCStreamLib.RawCap_CodecDescFromFCC( m_fccHandler, out fcc ) ) {
					m_VideoFormat = fcc;
				} else {
					//未解決
					m_VideoFormat = System.Text.Encoding.ASCII.GetString( BitConverter.GetBytes( m_CodecFCC ), 0, 4 );
				}
			}
		}

		static public string ToString( CompressMode mode ) {
			string	str;
			// Only the bits under Mask choose the format name; the flag bits are appended
			// afterwards.
			switch ( mode & CompressMode.Mask ) {
				case CompressMode.RGB24		:str = "RGB24";			break;
				case CompressMode.YUV420	:str = "YUV420";		break;
				case CompressMode.YUV410	:str = "YUV410";		break;
				case CompressMode.YUV24		:str = "YUV24";			break;
				case CompressMode.A8R8G8B8	:str = "D3DFMT_A8R8G8B8";		break;
				case CompressMode.X8R8G8B8	:str = "D3DFMT_X8R8G8B8";		break;
				case CompressMode.R5G6B5	:str = "D3DFMT_R5G6B5";			break;
				case CompressMode.X1R5G5B5	:str = "D3DFMT_X1R5G5B5";		break;
				case CompressMode.A1R5G5B5	:str = "D3DFMT_A1R5G5B5";		break;
				case CompressMode.A2R10G10B10:str = "D3DFMT_A2R10G10B10";	break;
				// The unknown value is printed from the low 16 bits of mode.
				default						:str = string.Format( "Unknown({0:X8})", ((uint)mode & 0xFFFF) ); break;
			}
			if ( (mode & CompressMode.Compress) != 0 ) {
				str += " | FrameCompress";
			}
			if ( (mode & CompressMode.Compress2) != 0 ) {
				str += " | Compress2";
			}
			if ( (mode & CompressMode.Compress4) != 0 ) {
				str += " | Compress3";
			}
			return str;
		}

		//情報
		public string Description {
			get{
				// The frame rate is Rate / Scale; for example, 60000 / 1001 prints "59.940fps".
				return string.Format( "{0}x{1} [{2}] {3:#.000}fps", m_Width, m_Height, ToString( m_CompressMode ), (double)m_Rate / m_Scale );
			}
		}

		//文字列を FOURCC に変換
		private static uint GetFOURCC( string text ) {
			if ( text == null || text.Length != 4 ) {
				throw new ApplicationException( "Invalid Param." );
			}

			// The UTF-8 length check rejects any character that needs more than one byte, so each
			// of the four characters maps to exactly one byte. "RIFF" therefore becomes
			// 0x46464952.
			byte[]	bytes = System.Text.Encoding.UTF8.GetBytes( text );
			if ( bytes.Length != 4 ) {
				throw new ApplicationException( "Invalid Param." );
			}

			//FOURCC は little endian になっているので uint は逆になる
			return BitConverter.ToUInt32( bytes, 0 );
		}

		#endregion
	}
}
