/*
 * Copies the audio streams of AVI files into separate wave files on a worker thread. Start runs
 * ThreadProc, which opens each file in turn, has an AVIReader map its chunk tree and passes that
 * tree to Process. Process finds the audio streams in the header list and writes one wave file per
 * stream. It locates the sample data through the OpenDML index, then through idx1, and otherwise
 * by walking the movi lists in ScanMovi. Progress, the current input and output names and the
 * cancel flag are shared with the UI thread, and the three events are raised on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;

namespace AudioStreamSplitter
{
    public class StreamSplitter
    {
        String[] m_Files;
        Thread m_Thread;
        String m_Input;
        String m_Output;
        /// <summary>
        /// Fraction from 0 to 1 of the current job; the worker writes it and the UI reads it.
        /// </summary>
        volatile Single m_Progress;
        /// <summary>
        /// Reads the current input; ThreadProc sets it for each file, and ReadSuperIndex, ScanMovi
        /// and Process all seek on it.
        /// </summary>
        BinaryReader m_Reader;
        /// <summary>
        /// Checked between files, between streams, between copied items and between movi chunks, so
        /// cancelling takes effect at the next check.
        /// </summary>
        volatile Boolean m_Cancel;
        public String Input { get { return m_Input; } }
        public String Output { get { return m_Output; } }
        public Single Progress { get { return m_Progress; } } 

        public event ThreadStart BeginProcess;
        public event ThreadStart EndProcess;
        public event ThreadStart ChangeProcess;

        /// <summary>
        /// Must be called before Start; it also clears an earlier cancel request.
        /// </summary>
        public void Init(String[] files)
        {
            m_Files = files;
            m_Cancel = false;
        }

        public void Cancel()
        {
            m_Cancel = true;
        }

        /// <summary>
        /// Runs ThreadProc on a new foreground thread, which keeps the process alive until it
        /// finishes.
        /// </summary>
        public void Start()
        {
            m_Thread = new Thread(ThreadProc);
            m_Thread.Start();
        }

        /// <summary>
        /// Fills items from an OpenDML super index. It reads the list of entries, each naming a
        /// standard index chunk, and then the offset and size entries of each of those chunks.
        /// Returns false as soon as a header field differs from the expected values.
        /// </summary>
        private Boolean ReadSuperIndex(Chunk index, List<OffsetSize> items)
        {
            // +8 skips the chunk's FourCC and size.
            m_Reader.BaseStream.Seek(index.Offset + 8, SeekOrigin.Begin);

            if (m_Reader.ReadUInt16() != 4)
            {
                return false;
            }

            if (m_Reader.ReadByte() != 0)
            {
                return false;
            }

            if (m_Reader.ReadByte() != 0)
            {
                return false;
            }

            // Entries start 24 bytes into the chunk data and are 16 bytes each, so the count must
            // fit: a chunk length of 56 allows (56-24)/16 = 2 entries. Testing Length < 24 first
            // keeps the unsigned subtraction from wrapping.
            UInt32 num = m_Reader.ReadUInt32();
            if (index.Length < 24 || num > (index.Length - 24) / 16)
            {
                return false;
            }
            AVISUPERINDEX[] super_index = new AVISUPERINDEX[num];
            for (Int32 ii = 0; ii < super_index.Length; ii++)
            {
                super_index[ii] = new AVISUPERINDEX();
            }
            // Skips the rest of the 24-byte header: 8 bytes have been read, and 16 remain.
            m_Reader.BaseStream.Seek(16, SeekOrigin.Current);
            foreach (AVISUPERINDEX si in super_index)
            {
                si.qwOffset = m_Reader.ReadInt64();
                si.dwSize = m_Reader.ReadUInt32();
                si.dwDuration = m_Reader.ReadUInt32();
            }
            foreach (AVISUPERINDEX si in super_index)
            {
                m_Reader.BaseStream.Seek(si.qwOffset + 8, SeekOrigin.Begin);
                if (m_Reader.ReadUInt16() != 2) // wLongsPerEntry
                {
                    return false;
                }
                if (m_Reader.ReadByte() != 0) // bIndexSubType
                {
                    return false;
                }
                if (m_Reader.ReadByte() != 1) // bIndexType
                {
                    return false;
                }
                // chunkId and dwReserved_3 are read only to move the reader to the first entry.
                UInt32 entriesInUse = m_Reader.ReadUInt32();
                UInt32 chunkId = m_Reader.ReadUInt32();
                Int64 qwBaseOffset = m_Reader.ReadInt64();
                UInt32 dwReserved_3 = m_Reader.ReadUInt32();
                // Each entry holds two 32-bit values: an offset relative to qwBaseOffset, and a
                // size whose top bit is cleared before use.
                for (UInt32 jj = 0; jj < entriesInUse; jj++)
                {
                    OffsetSize item = new OffsetSize();
                    item.Offset = qwBaseOffset + m_Reader.ReadUInt32();
                    item.Size = m_Reader.ReadUInt32() & 0x7fffffff;
                    items.Add(item);
                }
            }
            return true;
        }

        /// <summary>
        /// Used when no index is available. Walks every movi list inside RIFF AVI_ and AVIX lists
        /// chunk by chunk and copies the data of chunks whose id matches the stream. StreamId is
        /// that id read as a little-endian dword: two ASCII digits of the stream number, then "wb".
        /// Stream 3, for example, gives the bytes '0', '3', 'w', 'b'.
        /// </summary>
        private void ScanMovi(AVIReader reader, AudioStreamRec r, BinaryWriter writer)
        {
            Double max = m_Reader.BaseStream.Length;
            byte[] buf = new byte[4096];
            UInt32 StreamId = 0x62770000u/*wb*/ | Encoding.ASCII.GetBytes(((r.StreamNum) / 10).ToString())[0] | ((UInt32)Encoding.ASCII.GetBytes(((r.StreamNum) % 10).ToString())[0] << 8);
            foreach (Chunk chunk in reader.Items)
            {
                if (chunk.FourCC == FOURCC.RIFF)
                {
                    if ((chunk as ListChunk).SubFourCC == FOURCC.AVI_ || (chunk as ListChunk).SubFourCC == FOURCC.AVIX)
                    {
                        foreach (Chunk chunk2 in (chunk as ListChunk).Items)
                        {
                            if (chunk2.FourCC == FOURCC.LIST && (chunk2 as ListChunk).SubFourCC == FOURCC.movi)
                            {
                                // +12 skips the list header and its movi FourCC. length excludes
                                // that FourCC, so it counts only the child chunks.
                                Int64 cur_pos = chunk2.Offset + 12;
                                m_Reader.BaseStream.Seek(cur_pos, SeekOrigin.Begin);
                                UInt32 length = chunk2.Length - 4;
                                // length is what remains of the list. A chunk that claims more
                                // data than remains returns from the whole scan, not just from
                                // this list.
                                while (length >= 8)
                                {
                                    if (m_Cancel)
                                    {
                                        return;
                                    }

                                    length -= 8;
                                    cur_pos += 8;
                                    UInt32 fourcc = m_Reader.ReadUInt32();
                                    UInt32 size = m_Reader.ReadUInt32();
                                    if (length < size)
                                    {
                                        return;
                                    }
                                    length -= size;
                                    // Progress here is the input position divided by the file
                                    // length.
                                    m_Progress = (Single)((Double)cur_pos / max);
                                    cur_pos += size;
                                    if (StreamId != fourcc)
                                    {
                                        // A chunk with an odd size is followed by one pad byte,
                                        // which is skipped together with the data.
                                        if ((size & 0x01) != 0)
                                        {
                                            size++;
                                            length--;
                                            cur_pos++;
                                        }
                                        m_Reader.BaseStream.Seek(size, SeekOrigin.Current);
                                        continue;
                                    }
                                    Boolean bPad = (size & 0x01) != 0;
                                    if (bPad)
                                    {
                                        length--;
                                        cur_pos++;
                                    }
                                    // Copies in 4096-byte blocks, then the remainder; only the
                                    // bytes actually read are written, so a file cut short adds
                                    // no stale data.
                                    while (size >= (UInt32)buf.Length)
                                    {
                                        size -= (UInt32)buf.Length;
                                        writer.Write(buf, 0, m_Reader.Read(buf, 0, buf.Length));
                                    }
                                    if (size > 0)
                                    {
                                        writer.Write(buf, 0, m_Reader.Read(buf, 0, (int)size));
                                    }
                                    if (bPad)
                                    {
                                        m_Reader.BaseStream.Seek(1, SeekOrigin.Current);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles one opened file. The first top-level chunk must be RIFF AVI_. Process collects
        /// its idx1, movi and hdrl chunks, builds an AudioStreamRec for each audio stream and
        /// writes each stream to a wave file. A file without hdrl or movi is skipped without
        /// output.
        /// </summary>
        private void Process(AVIReader reader)
        {
            if (reader.Items.Count == 0)
            {
                return;
            }

            if (reader.Items[0].FourCC != FOURCC.RIFF || (reader.Items[0] as ListChunk).SubFourCC != FOURCC.AVI_)
            {
                return;
            }
            
            ListChunk parent = reader.Items[0] as ListChunk;
            // The strl lists are children of the hdrl list.
            ListChunk hdrl = null;
            Chunk idx1 = null;
            Chunk movi = null;
            foreach (Chunk chunk in parent.Items)
            {
                switch (chunk.FourCC)
                {
                    case FOURCC.idx1:
                        idx1 = chunk;
                        break;
                    case FOURCC.LIST:
                        switch ((chunk as ListChunk).SubFourCC)
                        {
                            case FOURCC.movi:
                                movi = chunk;
                                break;
                            case FOURCC.hdrl:
                                hdrl = chunk as ListChunk;
                                break;
                        }
                        break;
                }
            }
            if (hdrl == null || movi == null)
            {
                return;
            }

            Boolean bOpendml = false;
            List<AudioStreamRec> rec = new List<AudioStreamRec>();
            // i counts every strl list, audio or not, because the stream number in data chunk ids
            // counts all streams.
            int i = 0;
            foreach (Chunk chunk in hdrl.Items)
            {
                if (chunk.FourCC == FOURCC.LIST)
                {
                    switch ((chunk as ListChunk).SubFourCC)
                    {
                        case FOURCC.odml:
                            bOpendml = true;
                            break;
                        // The breaks inside this block leave the switch, not the loop, so a stream
                        // that is not audio, or that has no strf of at least 16 bytes, is simply
                        // skipped.
                        case FOURCC.strl:
                            {
                                AudioStreamRec astream_rec = new AudioStreamRec();
                                astream_rec.StreamNum = i;
                                i++;
                                foreach (Chunk chunk2 in (chunk as ListChunk).Items)
                                {
                                    if (chunk2.FourCC == FOURCC.strh)
                                    {
                                        // The first dword of the strh data is the stream type,
                                        // compared here with auds.
                                        m_Reader.BaseStream.Seek(chunk2.Offset + 8, SeekOrigin.Begin);
                                        if (m_Reader.ReadUInt32() == FOURCC.auds)
                                        {
                                            astream_rec.HeaderChunk = chunk2;
                                        }
                                        break;
                                    }
                                }
                                if (astream_rec.HeaderChunk == null)
                                {
                                    break;
                                }
                                foreach (Chunk chunk2 in (chunk as ListChunk).Items)
                                {
                                    if (chunk2.FourCC == FOURCC.strf)
                                    {
                                        // A shorter strf is treated as missing.
                                        if (chunk2.Length >= 16)
                                        {
                                            astream_rec.FormatChunk = chunk2;
                                        }
                                        break;
                                    }
                                }
                                if (astream_rec.FormatChunk == null)
                                {
                                    break;
                                }
                                // indx is optional and is used only when an odml list was found.
                                foreach (Chunk chunk2 in (chunk as ListChunk).Items)
                                {
                                    if (chunk2.FourCC == FOURCC.indx)
                                    {
                                        astream_rec.IndexChunk = chunk2;
                                        break;
                                    }
                                }
                                rec.Add(astream_rec);
                                break;
                            }
                    }
                }
            }

            int j = 0;
            foreach (AudioStreamRec r in rec)
            {
                if (m_Cancel)
                {
                    return;
                }

                // A single audio stream gives "<name>.wav" beside the input. Several give "<name>
                // st0.wav", "<name> st1.wav" and so on, numbered in audio-stream order by j, not
                // by StreamNum.
                String filename;
                if (rec.Count == 1)
                {
                    filename = Path.GetDirectoryName(m_Input) + "\\" + Path.GetFileNameWithoutExtension(m_Input) + ".wav";
                }
                else
                {
                    filename = Path.GetDirectoryName(m_Input) + "\\" + Path.GetFileNameWithoutExtension(m_Input) + " st" + j.ToString() + ".wav";
                    j++;
                }
                m_Output = filename;
                if (ChangeProcess != null) ChangeProcess();

                // The strf contents are copied unchanged as the wave file's fmt chunk.
                m_Reader.BaseStream.Seek(r.FormatChunk.Offset + 8, SeekOrigin.Begin);
                byte[] fmt = m_Reader.ReadBytes((int)r.FormatChunk.Length);

                Stream wave_stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 1024 * 1024);
                using (wave_stream)
                {
                    BinaryWriter writer = new BinaryWriter(wave_stream);
                    // The RIFF size and the data size are written as zero placeholders and patched
                    // after the data is copied.
                    writer.Write(FOURCC.RIFF);
                    writer.Write(0);
                    writer.Write(FOURCC.WAVE);
                    writer.Write(FOURCC.fmt_);
                    writer.Write((UInt32)fmt.Length);
                    writer.Write(fmt);
                    writer.Write(FOURCC.data);
                    writer.Flush();
                    // After Flush, the stream length is the position of the data size field: with
                    // a 16-byte fmt that is 12+8+16+4 = 40.
                    Int64 data_len_pos = wave_stream.Length;
                    writer.Write(0);

                    List<OffsetSize> items = new List<OffsetSize>();
                    Boolean indexed = false;
                    // The OpenDML index is tried first; if it is rejected, idx1 is tried next.
                    if (bOpendml && r.IndexChunk != null)
                    {
                        indexed = ReadSuperIndex(r.IndexChunk, items);
                    }

                    // idx1 holds 32-bit offsets, so it is used only for inputs smaller than 4 GiB.
                    // Once idx1 has been read, indexed is true even if no entry matched, and the
                    // movi scan is not tried.
                    if (!indexed && idx1 != null && m_Reader.BaseStream.Length < 0x100000000)
                    {
                        m_Reader.BaseStream.Seek(idx1.Offset + 8, SeekOrigin.Begin);
                        // Each entry's offset is added to this base, the movi chunk start plus 16.
                        Int64 base_ofs = movi.Offset + 16;
                        // Entries are 16 bytes each, and the count is capped at what the file
                        // still holds: 160 bytes declared but only 100 present gives 6 entries.
                        Int32 item_num = (Int32)(idx1.Length / 16);
                        Int64 available = m_Reader.BaseStream.Length - (idx1.Offset + 8);
                        if (available < 0)
                        {
                            available = 0;
                        }
                        if ((Int64)item_num * 16 > available)
                        {
                            item_num = (Int32)(available / 16);
                        }
                        byte[] data = m_Reader.ReadBytes(item_num * 16);
                        byte tens = Encoding.ASCII.GetBytes(((r.StreamNum) / 10).ToString())[0];
                        byte ones = Encoding.ASCII.GetBytes(((r.StreamNum) % 10).ToString())[0];
                        for (Int32 j1 = 0; j1 < item_num; j1++)
                        {
                            // Matches the entry's id bytes against the stream's two digits and the
                            // same "wb" suffix that ScanMovi uses; bytes 8 and 12 of the entry
                            // hold the offset and the size.
                            if (data[j1 * 16] == tens && data[j1 * 16 + 1] == ones && data[j1 * 16 + 2] == 0x77 && data[j1 * 16 + 3] == 0x62)
                            {
                                OffsetSize item = new OffsetSize();
                                item.Offset = BitConverter.ToUInt32(data, j1 * 16 + 8) + base_ofs;
                                item.Size = BitConverter.ToUInt32(data, j1 * 16 + 12);
                                items.Add(item);
                            }
                        }
                        indexed = true;
                    }

                    if (indexed)
                    {
                        // 1 MiB copy buffer; each item is copied in whole buffers, then the rest.
                        byte[] copy_buf = new byte[1024 * 1024];
                        for (Int32 j2 = 0; j2 < items.Count; j2++)
                        {
                            // A cancel stops the copying, but the file is still finished below
                            // with sizes matching what was written.
                            if (m_Cancel)
                            {
                                break;
                            }
                            
                            OffsetSize item = items[j2];
                            m_Reader.BaseStream.Seek(item.Offset, SeekOrigin.Begin);
                            // Only the bytes actually read are written, so an entry past the end
                            // of a cut file adds no stale data.
                            while (item.Size >= copy_buf.Length)
                            {
                                item.Size -= (UInt32)copy_buf.Length;
                                writer.Write(copy_buf, 0, m_Reader.Read(copy_buf, 0, copy_buf.Length));
                            }
                            if (item.Size > 0)
                            {
                                writer.Write(copy_buf, 0, m_Reader.Read(copy_buf, 0, (Int32)item.Size));
                            }

                            // Progress here is by item count.
                            m_Progress = (Single)j2 / items.Count;
                        }
                    }
                    else
                    {
                        ScanMovi(reader, r, writer);
                    }

                    writer.Flush();

                    // Patches the data size with the number of bytes after its field, then the
                    // RIFF size with the file length minus 8. With data_len_pos 40 and 1,000 data
                    // bytes, the file is 1,044 bytes, the data size is 1,000 and the RIFF size is
                    // 1,036.
                    uint len = (uint)(wave_stream.Length - data_len_pos - 4);
                    wave_stream.Seek(data_len_pos, SeekOrigin.Begin);
                    writer.Write(len);
                    writer.Flush();
                    wave_stream.Seek(4, SeekOrigin.Begin);
                    writer.Write((UInt32)(wave_stream.Length - 8));
                    writer.Flush();
                    m_Progress = 1.0f;
                }
            }
        }

        /// <summary>
        /// Worker thread body: raises BeginProcess, handles the files in order until cancelled,
        /// then raises EndProcess, which also happens after a cancel. An exception while handling a
        /// file, such as an unreadable or unparsable file, is swallowed and the next file is tried.
        /// </summary>
        private void ThreadProc()
        {
            if (BeginProcess != null)
            {
                BeginProcess();
            }

            // One AVIReader serves every file, with Load called on it for each.
            AVIReader reader = new AVIReader();
            foreach (String file in m_Files)
            {
                if (m_Cancel)
                {
                    break;
                }

                try
                {
                    // Input, Output and Progress are reset before ChangeProcess, so handlers see
                    // the new file.
                    m_Input = file;
                    m_Output = "";
                    m_Progress = 0;
                    if (ChangeProcess != null) ChangeProcess();

                    Stream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024);
                    using (stream)
                    {
                        reader.Load(stream);
                        // m_Reader wraps the same stream AVIReader loaded, so the chunk offsets it
                        // recorded can be used with Seek.
                        m_Reader = new BinaryReader(stream, Encoding.ASCII);
                        Process(reader);
                    }
                }
                catch
                {
                }
            }
            m_Reader = null;

            if (EndProcess != null)
            {
                EndProcess();
            }
        }
    }
}
