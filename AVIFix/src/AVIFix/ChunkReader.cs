/*
 * Parses an AVI stream into a tree of chunk objects and then patches that tree so its headers and
 * indexes match the data actually found. WalkChunk calls Walk for each top-level chunk. Walk
 * recurses into RIFF and LIST chunks, and hands each movi list to WalkData, which sorts data
 * chunks into per-stream lists through AddSample. Once parsing ends, WalkChunk rewrites frame and
 * stream totals, rebuilds idx1 for a single-RIFF file, strips trailing ix## chunks and calls
 * BuildIndex for each stream. BuildIndex uses QueryFreeSpace to open a new AVIX segment when the
 * current one is full. All of these share the running m_Offset, the segment counters and a
 * volatile cancel flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace AVIFix
{
	class ChunkReader
	{
		/// <summary>
		/// Chunk and list identifiers are stored as the little-endian uint that
		/// BinaryReader.ReadUInt32 returns for the four id bytes, so they can be compared directly
		/// in the switch statements.
		/// </summary>
		private const uint ckid_RIFF = 0x46464952;
		private const uint ckid_LIST = 0x5453494C;
		private const uint ckid_AVI  = 0x20495641;
		private const uint ckid_AVIX = 0x58495641;
		private const uint ckid_hdrl = 0x6C726468;
		private const uint ckid_avih = 0x68697661;
		private const uint ckid_strl = 0x6C727473;
		private const uint ckid_strh = 0x68727473;
		private const uint ckid_strf = 0x66727473;
		private const uint ckid_indx = 0x78646E69;
		private const uint ckid_movi = 0x69766F6D;

		/// <summary>
		/// Data chunk ids for stream 0, collected as video, and streams 1 and 2, collected as
		/// audio; data chunks of any other stream end the movi list in WalkData.
		/// </summary>
		private const uint ckid_00dc = 0x63643030;
		private const uint ckid_01wb = 0x62773130;
		private const uint ckid_02wb = 0x62773230;

		/// <summary>
		/// Standard index ids for the same three streams; trailing ones in the last movi list are
		/// removed and then rebuilt by BuildIndex.
		/// </summary>
		private const uint ckid_ix00 = 0x30307869;
		private const uint ckid_ix01 = 0x31307869;
		private const uint ckid_ix02 = 0x32307869;

		private const uint ckid_idx1 = 0x31786469;
		private const uint ckid_odml = 0x6C6D646F;
		private const uint ckid_dmlh = 0x686C6D64;


		private const uint ckid_JUNK = 0x4B4E554A;

		List<BaseChunk> m_RootList;
		ContainerChunk m_Chunk_hdrl;
		Chunk_avih m_Chunk_avih;
		List<ContainerChunk> m_StreamHeader;
		List<DataChunk> m_VideoStream;
		List<DataChunk> m_AudioStream0;
		List<DataChunk> m_AudioStream1;
		Chunk_dmlh m_dmlhChunk;
		Chunk_idx1 m_OldIndexChunk;
		ContainerChunk m_LastMoviChunk;
		/// <summary>
		/// Absolute stream position of the next chunk header. Each successful read advances it by 8
		/// plus the rounded body size, and each failed read seeks the reader back to it.
		/// </summary>
		private long m_Offset;
		private long m_Max;
		private float m_Progress;
		private volatile bool m_Cancel;
		/// <summary>
		/// Size cap for the last root segment, set after parsing. m_ChunkSize is the running byte
		/// count of that segment, 8-byte header included, and BuildIndex grows it as index chunks
		/// are appended.
		/// </summary>
		private uint m_Limit;
		private uint m_ChunkSize;

		/// <summary>
		/// Rejects null, any length other than four, and text whose UTF-8 form is not exactly four
		/// bytes; otherwise it returns the bytes read as a little-endian uint, in the same form as
		/// the ckid constants.
		/// </summary>
		private static uint GetFOURCC(string text)
		{
			if(text == null || text.Length != 4){
				throw new ApplicationException("Invalid Param.");
			}
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			if(bytes.Length != 4){
				throw new ApplicationException("Invalid Param.");
			}
			return BitConverter.ToUInt32(bytes, 0);
		}

		public ChunkReader()
		{
			m_RootList = new List<BaseChunk>();
			m_StreamHeader = new List<ContainerChunk>();
			m_VideoStream = new List<DataChunk>();
			m_AudioStream0 = new List<DataChunk>();
			m_AudioStream1 = new List<DataChunk>();
		}

		public void Clear()
		{
			m_RootList.Clear();
			m_Chunk_hdrl = null;
			m_Chunk_avih = null;
			m_StreamHeader.Clear();
			m_VideoStream.Clear();
			m_AudioStream0.Clear();
			m_AudioStream1.Clear();
			m_dmlhChunk = null;
			m_OldIndexChunk = null;
			m_LastMoviChunk = null;
			m_Cancel = false;
		}

		public BaseChunk[] WalkChunk(Stream stream)
		{
			this.Clear();
			m_Max = stream.Length;

			var reader = new BinaryReader(stream);

			m_Progress = 0.0f;
			m_Offset = 0;
			bool ret;
			// Reads top-level chunks until Walk reports the end, a bad chunk or a cancel; a chunk
			// handed back together with false is still kept.
			do{
				BaseChunk chunk;
				ret = Walk(reader, out chunk);
				if (chunk != null) {
					m_RootList.Add(chunk);
				}
			} while(ret && !m_Cancel);

			// Without a root chunk and an avih, or after a cancel, nothing is patched and an empty
			// array is returned.
			if((m_RootList.Count != 0) && ( m_Chunk_avih != null) && !m_Cancel){
				// When the file has no dmlh chunk, one is created inside the odml list. A plain AVI
				// whose hdrl has no odml list keeps no dmlh, so there is no total to set.
				if (m_dmlhChunk == null) {
					foreach (var chunk in m_Chunk_hdrl.Chunks) {
						if (chunk is ContainerChunk && ((ContainerChunk)chunk).ListFCC == ckid_odml) {
							m_dmlhChunk = new Chunk_dmlh(chunk.Offset + 8, ckid_dmlh, 248);
							((ContainerChunk)chunk).Add(m_dmlhChunk);
							break;
						}
					}
				}

				if (m_dmlhChunk != null)
					m_dmlhChunk.SetLength((UInt32)m_VideoStream.Count);


				// avih gets the number of 00dc chunks as its frame total and the number of strl
				// lists as its stream count.
				m_Chunk_avih.SetLength((UInt32)m_VideoStream.Count);

				m_Chunk_avih.SetStreamCount((UInt32)m_StreamHeader.Count);


				// Becomes true when an idx1 exists but is not the last child of the single RIFF;
				// the idx1 and the trailing ix## chunks are then both left as they are.
				bool skipIndexClear = false;
				// Single-RIFF file: an idx1 that ends the RIFF is removed, and a new one is built
				// from every child of the last movi list.
				if((m_RootList.Count == 1) && (m_RootList[0] is ContainerChunk) && (m_LastMoviChunk != null)){
					ContainerChunk RootChunk = (ContainerChunk)m_RootList[0];

					if(m_OldIndexChunk != null){
						if(RootChunk.Chunks[RootChunk.Chunks.Count - 1] != m_OldIndexChunk){
							skipIndexClear = true;
						}else{
							RootChunk.Chunks.RemoveAt(RootChunk.Chunks.Count - 1);
						}
					}
					if(!skipIndexClear){
						RootChunk.UpdateSizeSelf();

						// The new idx1 starts right after the RIFF's content: RIFF offset plus
						// size plus its 8-byte header.
						m_OldIndexChunk = new Chunk_idx1(RootChunk.Offset + RootChunk.Size + 8, ckid_idx1, 0);
						RootChunk.Add(m_OldIndexChunk);

						// idx1 offsets are counted from the movi list's type field; e.g. a chunk
						// at 0x2000 in a movi list at 0x1000 gets 0x2000 - 0x1008 = 0xFF8.
						long MoviOffsetBase = m_LastMoviChunk.Offset + 8;

						for(int i = 0; i < m_LastMoviChunk.Chunks.Count; i++){
							BaseChunk chunk = m_LastMoviChunk.Chunks[i];
							m_OldIndexChunk.Add(chunk.FCC, 0, (uint)(chunk.Offset - MoviOffsetBase), chunk.Size);
						}
						RootChunk.UpdateSizeSelf();
					}
				}else if((m_RootList.Count >= 2) && (m_RootList[1] == m_OldIndexChunk) && (m_RootList[0] is ContainerChunk)){
					m_RootList.RemoveAt(1);
					((ContainerChunk)m_RootList[0]).Add(m_OldIndexChunk);
					((ContainerChunk)m_RootList[0]).UpdateSizeSelf();
				}

				if((m_LastMoviChunk != null) && !skipIndexClear){
					bool indexclear = false;
					// Scans backwards and removes only the unbroken run of ix## chunks at the end
					// of the last movi list, stopping at the first chunk of any other kind.
					for(int i = m_LastMoviChunk.Chunks.Count - 1; i >= 0; i--){
						UInt32 id = m_LastMoviChunk.Chunks[i].FCC;
						if((id == ckid_ix00) || (id == ckid_ix01) || (id == ckid_ix02)){
							m_LastMoviChunk.Chunks.RemoveAt(i);
							indexclear = true;
						}else{
							break;
						}
					}
					if(indexclear){
						m_LastMoviChunk.UpdateSizeSelf();
						if(m_RootList[m_RootList.Count - 1] is ContainerChunk){
							((ContainerChunk)m_RootList[m_RootList.Count - 1]).UpdateSizeSelf();
						}
					}
				}

				// One root means a single-RIFF file, whose segment is capped at 1 << 30 bytes;
				// otherwise the last segment may grow up to UInt32.MaxValue.
				if (m_RootList.Count <= 1) {
					m_Limit = 1 << 30;
				} else {
					m_Limit = UInt32.MaxValue;
				}
				m_ChunkSize = m_RootList[m_RootList.Count - 1].Size + 8;

				// Stream 0 is handled as video: its strh length becomes the frame count and its
				// indx, if present, receives ix00 chunks.
				if (m_StreamHeader.Count > 0) {

					foreach(var chunk in m_StreamHeader[0].Chunks){
						if(chunk is Chunk_strh){
							((Chunk_strh)chunk).SetLength((UInt32)m_VideoStream.Count);
							break;
						}
					}

					Chunk_indx IndexChunk = null;
					foreach (var chunk in m_StreamHeader[0].Chunks) {
						if (chunk is Chunk_indx) {
							IndexChunk = (Chunk_indx)chunk;
							break;
						}
					}
					BuildIndex(m_VideoStream, ckid_ix00, ckid_00dc, IndexChunk);
				}

				if(m_StreamHeader.Count > 1){

					// Audio length is total bytes divided by the strh Scale; e.g. 441000 bytes
					// with a Scale of 4 gives 110250.
					UInt32 TotalSize = 0;
					for (int i = 0; i < m_AudioStream0.Count; i++) {
						TotalSize = TotalSize + m_AudioStream0[i].Size;
					}

					foreach(var chunk in m_StreamHeader[1].Chunks){
						if(chunk is Chunk_strh){
							((Chunk_strh)chunk).SetLength(TotalSize / ((Chunk_strh)chunk).Scale);
							break;
						}
					}

					Chunk_indx IndexChunk = null;
					foreach(var chunk in m_StreamHeader[1].Chunks){
						if(chunk is Chunk_indx){
							IndexChunk = (Chunk_indx)chunk;
							break;
						}
					}
					this.BuildIndex(m_AudioStream0, ckid_ix01, ckid_01wb, IndexChunk);
				}
				if (m_StreamHeader.Count > 2) {

					UInt32 TotalSize = 0;
					for (int i = 0; i < m_AudioStream1.Count; i++) {
						TotalSize = TotalSize + m_AudioStream1[i].Size;
					}

					foreach (var chunk in m_StreamHeader[2].Chunks) {
						if (chunk is Chunk_strh) {
							((Chunk_strh)chunk).SetLength(TotalSize / ((Chunk_strh)chunk).Scale);
							break;
						}
					}

					Chunk_indx IndexChunk = null;
					foreach (var chunk in m_StreamHeader[2].Chunks) {
						if (chunk is Chunk_indx) {
							IndexChunk = (Chunk_indx)chunk;
							break;
						}
					}
					this.BuildIndex(m_AudioStream1, ckid_ix02, ckid_02wb, IndexChunk);
				}

				// Lays out the first RIFF's children again from RIFF offset plus 12. Each JUNK is
				// resized to fill the gap up to the next child's recorded offset, so the children
				// after it keep their positions. E.g. a JUNK at 100 followed by a chunk at 200
				// gets size 200 - 108 = 92.
				if (m_RootList[0] is ContainerChunk) {
					ContainerChunk RootChunk = (ContainerChunk)m_RootList[0];
					long offset = RootChunk.Offset + 12;
					for (int i = 0; i < RootChunk.Chunks.Count; i++) {
						BaseChunk chunk = RootChunk.Chunks[i];
						if (chunk is Chunk_JUNK) {
							if ((i + 1) < RootChunk.Chunks.Count) {
								BaseChunk chunk_next = RootChunk.Chunks[i + 1];
								((Chunk_JUNK)chunk).SetSize((UInt32)(chunk_next.Offset - (offset + 8)));
							}
							chunk.CalcOffset(ref offset);
							continue;
						}
						if (chunk is ContainerChunk) {
							((ContainerChunk)chunk).UpdateSize();
						}
						chunk.CalcOffset(ref offset);
					}
					RootChunk.UpdateSizeSelf();
				}

				m_Progress = 1.0f;
				return m_RootList.ToArray();
			}
			m_Progress = 1.0f;
			return new BaseChunk[0];
		}

		/// <summary>
		/// Writes standard index chunks (ix##) for one stream at the end of the last movi list,
		/// each limited to the room left in the segment, and registers each one in the stream's
		/// indx super index. A stream without an indx (a plain AVI) gets no ix## chunks.
		/// </summary>
		private void BuildIndex(List<DataChunk> ChunkList, uint fcc, uint ChunkID, Chunk_indx IndexChunk)
		{
			if (IndexChunk == null)
				return;
			uint chunkIndex = 0;
			// RestSize is the room left in the current segment before m_Limit is reached.
			uint RestSize = m_Limit - m_ChunkSize;
			AVISTDINDEX index = new AVISTDINDEX();
			index.fcc = fcc;
			index.wLongsPerEntry = 2;
			index.bIndexType = 1;
			index.dwChunkId = ChunkID;
			// indexsize is the marshalled size of the AVISTDINDEX header; each entry then adds two
			// uints, an offset and a size.
			int indexsize = Marshal.SizeOf(index);

			while (chunkIndex < ChunkList.Count) {

				// If even a bare header no longer fits, a new AVIX segment has been opened, and
				// RestSize restarts from its reset counters.
				if (QueryFreeSpace((UInt32)indexsize)) {
					RestSize = m_Limit - m_ChunkSize;
				}

				// The entry count is limited by the room left after the header. qwBaseOffset is
				// the first chunk's data start, its offset plus 8.
				index.nEntriesInUse = (UInt32)QueryIndexBlock(ChunkList, (int)(chunkIndex), (uint)(RestSize - indexsize));
				index.qwBaseOffset = (UInt64)(ChunkList[(int)chunkIndex].Offset + 8);

				byte[] IndexBuff = new byte[indexsize + (index.nEntriesInUse * sizeof(UInt32) * 2)];
				IntPtr pIndex = Marshal.AllocCoTaskMem(indexsize);
				Marshal.StructureToPtr(index, pIndex, false);
				Marshal.Copy(pIndex, IndexBuff, 0, indexsize);
				Marshal.FreeCoTaskMem(pIndex);

				int Pos = indexsize;
				long BaseOffset = ChunkList[(int)chunkIndex].Offset;

				for (uint i = chunkIndex; i < (chunkIndex + index.nEntriesInUse); i++) {
					// Entry offsets are counted from the first chunk's header, so qwBaseOffset
					// plus an entry gives that chunk's data start; e.g. chunks at 1000 and 5008
					// give entries 0 and 4008, and 1008 + 4008 = 5016.
					Array.Copy(BitConverter.GetBytes(ChunkList[(int)i].Offset - BaseOffset), 0, IndexBuff, Pos, 4);
					Array.Copy(BitConverter.GetBytes(ChunkList[(int)i].Size), 0, IndexBuff, Pos + 4, 4);
					Pos += 8;
				}
				// Sample span from the first entry to the end of the last one: one per video
				// frame, bytes for audio.
				UInt32 SampleSize = (uint)(ChunkList[(int)(chunkIndex + index.nEntriesInUse) - 1].SampleOffset + ChunkList[(int)(chunkIndex + index.nEntriesInUse) - 1].SampleSize - ChunkList[(int)chunkIndex].SampleOffset);

				long IndexChunkPos = m_LastMoviChunk.Offset + m_LastMoviChunk.Size + 8;
				// The chunk sits right after the last movi list's current content. Its body skips
				// the buffer's first 8 bytes, so its declared size is the buffer length minus 8.
				BinaryChunk StdIndexChunk = new BinaryChunk(IndexChunkPos, fcc, (uint)(IndexBuff.LongLength - 8), IndexBuff, 8, IndexBuff.Length - 8);
				m_LastMoviChunk.Add(StdIndexChunk);

				// SizeDiff includes the 8-byte chunk header. It enlarges the movi list and the
				// segment count, reduces RestSize, and is recorded in indx with the chunk's
				// position and sample span.
				UInt32 SizeDiff = StdIndexChunk.Size + 8;
				m_LastMoviChunk.IncSize(SizeDiff);
				m_ChunkSize += SizeDiff;
				((ContainerChunk)m_RootList[m_RootList.Count - 1]).UpdateSizeSelf();

				IndexChunk.AddIndexData((ulong)IndexChunkPos, SizeDiff, SampleSize);

				RestSize -= SizeDiff;
				chunkIndex += index.nEntriesInUse;
			}
		}

		/// <summary>
		/// When the needed bytes would pass m_Limit, it appends a RIFF AVIX after the last root,
		/// makes its empty movi list the new m_LastMoviChunk, resets the counters and returns true.
		/// </summary>
		private bool QueryFreeSpace(UInt32 needed)
		{
			BaseChunk LastChunk = m_RootList[m_RootList.Count - 1];

			if ((m_ChunkSize + needed) > m_Limit) {
				long NewFilePos = LastChunk.Offset + LastChunk.Size + 8;
				ContainerChunk NewAVIXChunk = new ContainerChunk(NewFilePos, ckid_RIFF, 0, ckid_AVIX);
				m_RootList.Add(NewAVIXChunk);
				m_LastMoviChunk = new ContainerChunk(NewFilePos + 12, ckid_LIST, 0, ckid_movi);
				NewAVIXChunk.Add(m_LastMoviChunk);
				NewAVIXChunk.UpdateSize();
				m_ChunkSize = 12;
				m_Limit = UInt32.MaxValue;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Counts how many chunks from Index fit as 8-byte entries in Size bytes, capped at the
		/// chunks left. It stops early at a chunk lying 4 GiB or more past the first, because entry
		/// offsets keep only 32 bits. E.g. Size 100 with 5 chunks left is capped to 40 and gives 5
		/// entries; Size 20 gives 2.
		/// </summary>
		private int QueryIndexBlock(List<DataChunk> ChunkList, int Index, UInt32 Size)
		{
			int count = 0;
			long BaseOffset = ChunkList[Index].Offset + 8;

			int LimitCount = ChunkList.Count - Index;
			if(Size > (LimitCount * sizeof(UInt32) * 2)){
				Size = (UInt32)(LimitCount * sizeof(UInt32) * 2);
			}
			while (Size >= 8) {
				Size -= 8;
				long CurOffset = ChunkList[Index].Offset + 8;
				Index++;
				if((CurOffset - BaseOffset) >= 0x100000000L){
					break;
				}
				count++;
			}
			return count;
		}

		/// <summary>
		/// Returns false at end of stream, on cancel, on a second avih, or on a body that would run
		/// past the stream length. RIFF and LIST chunks recurse until their declared size is used
		/// up.
		/// </summary>
		private bool Walk(BinaryReader reader, out BaseChunk ret_chunk)
		{
			m_Progress = (float)m_Offset / (float)m_Max;
			ret_chunk = null;

			if(m_Cancel){
				return false;
			}

			try{
				UInt32 fcc = reader.ReadUInt32();
				UInt32 size = reader.ReadUInt32();
				byte[] WorkBuff;
				switch (fcc) {
					case ckid_avih:
						if (m_Chunk_avih != null) {
							return false;
						}
						if((m_Offset + 8 + size) > m_Max){
							return false;
						}
						WorkBuff = reader.ReadBytes((int)size);
						m_Chunk_avih = new Chunk_avih(m_Offset, ckid_avih, size, WorkBuff, 0, WorkBuff.Length);
						ret_chunk = m_Chunk_avih;
						// The size is passed through BaseChunk.Round2 before the seek, so the next
						// header is read past any padding.
						size = BaseChunk.Round2(size);
						reader.BaseStream.Seek(m_Offset + 8 + size, SeekOrigin.Begin);
						m_Offset += 8 + size;
						return true;

					case ckid_strh:
						if((m_Offset + 8 + size) > m_Max){
							return false;
						}
						WorkBuff = reader.ReadBytes((int)size);
						ret_chunk = new Chunk_strh(m_Offset, ckid_strh, size, WorkBuff, 0, WorkBuff.Length);
						size = BaseChunk.Round2(size);
						reader.BaseStream.Seek(m_Offset + 8 + size, SeekOrigin.Begin);
						m_Offset += 8 + size;
						return true;

					case ckid_strf:
						if((m_Offset + 8 + size) > m_Max){
							return false;
						}
						WorkBuff = reader.ReadBytes((int)size);
						ret_chunk = new Chunk_strf(m_Offset, ckid_strf, size, WorkBuff, 0, WorkBuff.Length);
						size = BaseChunk.Round2(size);
						reader.BaseStream.Seek(m_Offset + 8 + size, SeekOrigin.Begin);
						m_Offset += 8 + size;
						return true;

					case ckid_indx:
						// Skips wLongsPerEntry, the two type bytes and nEntriesInUse: only the chunk id
						// is kept, as the entries are rebuilt.
						reader.BaseStream.Seek(8, SeekOrigin.Current);
						UInt32 ChunkId = reader.ReadUInt32();
						ret_chunk = new Chunk_indx(m_Offset, ckid_indx, size, ChunkId);
						size = BaseChunk.Round2(size);
						reader.BaseStream.Seek(m_Offset + 8 + size, SeekOrigin.Begin);
						m_Offset += 8 + size;
						return true;

					case ckid_idx1:
						if (m_OldIndexChunk == null) {
							m_OldIndexChunk = new Chunk_idx1(m_Offset, ckid_idx1, size);
							ret_chunk = m_OldIndexChunk;
						} else {
							ret_chunk = new Chunk_idx1(m_Offset, ckid_idx1, size);
						}
						size = BaseChunk.Round2(size);
						reader.BaseStream.Seek(m_Offset + 8 + size, SeekOrigin.Begin);
						m_Offset += 8 + size;
						return true;

					case ckid_dmlh:
						m_dmlhChunk = new Chunk_dmlh(m_Offset, ckid_dmlh, size);
						ret_chunk = m_dmlhChunk;
						size = BaseChunk.Round2(size);
						reader.BaseStream.Seek(m_Offset + 8 + size, SeekOrigin.Begin);
						m_Offset += 8 + size;
						return true;

					case ckid_JUNK:
						ret_chunk = new Chunk_JUNK(m_Offset, ckid_JUNK, size);
						size = BaseChunk.Round2(size);
						reader.BaseStream.Seek(m_Offset + 8 + size, SeekOrigin.Begin);
						m_Offset += 8 + size;
						return true;

					case ckid_RIFF:
					case ckid_LIST:
						UInt32 listfcc = reader.ReadUInt32();
						// A movi list's declared size is not used: WalkData reads children until
						// an id it does not accept, and the size is then recomputed from those
						// children.
						if(listfcc == ckid_movi){
							ContainerChunk MoviChunk = new ContainerChunk(m_Offset, ckid_LIST, 0, ckid_movi);
							ret_chunk = MoviChunk;
							m_LastMoviChunk = MoviChunk;
							m_Offset += 12;
							BaseChunk chunk;
							while(WalkData(reader, out chunk)){
								MoviChunk.Add(chunk);
							}
							MoviChunk.UpdateSizeSelf();
							return true;
						}
						// A list's size must at least cover its 4-byte list type.
						if (size < 4) {
							return false;
						}
						ContainerChunk cChunk = new ContainerChunk(m_Offset, fcc, size, listfcc);
						ret_chunk = cChunk;

						if(listfcc == ckid_hdrl){
							if(m_Chunk_hdrl == null){
								m_Chunk_hdrl = cChunk;
							}
						}else if(listfcc == ckid_strl){
							m_StreamHeader.Add(cChunk);
						}

						m_Offset += 12;
						size -= 4;
						while (size > 0) {
							BaseChunk chunk;
							bool ret = this.Walk(reader, out chunk);
							if (chunk != null) {
								cChunk.Add(chunk);
								// Each child uses its header and rounded body from the list's
								// remaining size; a child that overshoots ends the loop and the
								// list size is recomputed from its children.
								UInt32 roundsize = BaseChunk.Round2(chunk.Size + 8);
								if (size >= roundsize) {
									size -= roundsize;
								} else {
									size = 0;
									cChunk.UpdateSizeSelf();
								}
							}
							// A failed child also fails the parent, but the partly filled list is
							// still handed back through ret_chunk.
							if (!ret) {
								return false;
							}
						}

						return true;
					default:
						if((m_Offset + 8 + size) > m_Max){
							return false;
						}
						WorkBuff = reader.ReadBytes((int)size);
						ret_chunk = new BinaryChunk(m_Offset, fcc, size, WorkBuff, 0, (int)size);
						size = BaseChunk.Round2(size);
						reader.BaseStream.Seek(m_Offset + 8 + size, SeekOrigin.Begin);
						m_Offset += 8 + size;
						return true;
				}
			}catch{
			}
			reader.BaseStream.Seek(m_Offset, SeekOrigin.Begin);
			return false;
		}


		/// <summary>
		/// Each sample starts where the previous one ended: video advances by 1 per frame, audio by
		/// its byte size. E.g. audio chunks of 4096 and 2048 bytes get offsets 0 and 4096.
		/// </summary>
		private DataChunk AddSample(List<DataChunk> list, UInt32 fcc, UInt32 size, UInt32 samplesize)
		{
			long PrevSampleOffset;
			if (list.Count > 0) {
				PrevSampleOffset = list[list.Count - 1].SampleOffset + list[list.Count - 1].SampleSize;
			} else {
				PrevSampleOffset = 0;
			}
			DataChunk sample = new DataChunk(m_Offset, fcc, size, PrevSampleOffset, samplesize);
			list.Add(sample);
			return sample;
		}


		/// <summary>
		/// Accepts only 00dc, 01wb, 02wb and ix## chunks. Any other id, or a body past the stream
		/// end, rewinds to that header and ends the movi list.
		/// </summary>
		private bool WalkData(BinaryReader reader, out BaseChunk ret_chunk)
		{
			if(m_Cancel){
				ret_chunk = null;
				return false;
			}
			try{
				UInt32 fcc = reader.ReadUInt32();
				UInt32 size = reader.ReadUInt32();
				if((m_Offset + 8 + size) > m_Max){
					reader.BaseStream.Seek(m_Offset, SeekOrigin.Begin);
					ret_chunk = null;
					return false;
				}
				switch(fcc){
					case ckid_00dc:
						ret_chunk = AddSample(m_VideoStream, fcc, size, 1);
						break;
					case ckid_01wb:
						ret_chunk = AddSample(m_AudioStream0, fcc, size, size);
						break;
					case ckid_02wb:
						ret_chunk = AddSample(m_AudioStream1, fcc, size, size);
						break;
					case ckid_ix00:
					case ckid_ix01:
					case ckid_ix02:
						// Existing ix## chunks are kept as header-only chunks so that WalkChunk
						// can find and remove them.
						ret_chunk = new BaseChunk(m_Offset, fcc, size);
						break;
					default:
						reader.BaseStream.Seek(m_Offset, SeekOrigin.Begin);
						ret_chunk = null;
						return false;
				}
				size = BaseChunk.Round2(size);
				reader.BaseStream.Seek(size, SeekOrigin.Current);
				m_Offset += 8 + size;
				return true;
			}catch{
			}
			reader.BaseStream.Seek(m_Offset, SeekOrigin.Begin);
			ret_chunk = null;
			return false;
		}

		/// <summary>
		/// Sets the flag that each Walk and WalkData call checks first; WalkChunk then stops
		/// reading and returns an empty array.
		/// </summary>
		public void Cancel()
		{
			m_Cancel = true;
		}

		/// <summary>
		/// Ratio of m_Offset to the stream length, updated on each Walk call but not by WalkData,
		/// and set to 1 when WalkChunk returns.
		/// </summary>
		public float Progress{
			get{
				return m_Progress;
			}
		}


	}
}
