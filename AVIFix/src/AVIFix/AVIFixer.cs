/*
 * Repairs a file on a background thread in two halves. First a ChunkReader walks the source into
 * top-level chunks. Then each chunk writes itself back at its own offset, either into the source
 * itself or into a destination that first gets a block-by-block copy of the source, and the target
 * is cut to end after the last chunk. Start opens the streams and starts the thread, Cancel sets a
 * flag checked between steps, Fin joins the thread, and Dispose closes the streams.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;


namespace AVIFix
{
    class AVIFixer : IDisposable
    {
        const int BufSize = 4096;
        public delegate void CompleteProcessEvent(bool success);
        public event CompleteProcessEvent CompleteProcess;
        /// <summary>
        /// Set by Start and cleared only by Fin, so a second Start returns false until Fin runs.
        /// </summary>
        private Thread m_Thread;
        private bool m_overwrite;
        private Stream m_SrcStream;
        private Stream m_DestStream;
        private ChunkReader m_Reader;
        private float m_WriteProgress;
        private volatile bool m_Cancel;
        

        /// <summary>
        /// Reading maps to 0 to 0.5 and writing to 0.5 to 1: reader progress 0.6 gives 0.3, and
        /// copy progress 0.5 gives 0.75. The lock pairs with the worker clearing m_Reader. In
        /// overwrite mode nothing is copied, so the value stays at 0.5 after reading.
        /// </summary>
        public float Progress
        {
            get
            {
                lock (this)
                {
                    if (m_Reader != null)
                        return m_Reader.Progress / 2.0f;
                    else
                        return m_WriteProgress / 2.0f + 0.5f;
                    
                }
            }
        }

        private void Process()
        {
            bool failed = false;
            try
            {
                m_Reader = new ChunkReader();
                BaseChunk[] chunks = m_Reader.WalkChunk(m_SrcStream);
                if (m_Cancel) goto _Exit;
                // Once the reader is cleared, Progress reports the writing half and Cancel no
                // longer reaches the reader.
                lock (this)
                {
                    m_Reader = null;
                }

                BinaryWriter writer;
                if (m_DestStream != null)
                {
                    // 上書きではない場合はファイルをコピーする
                    byte[] buf = new byte[BufSize];
                    m_SrcStream.Seek(0, SeekOrigin.Begin);
                    long left = m_SrcStream.Length;
                    long size = left;
                    while (left > 0)
                    {
                        if (m_Cancel) goto _Exit;
                        m_WriteProgress = (float)(size - left) / (float)size;
                        int bytes;
                        // A 10000-byte source is copied as 4096, 4096 and 1808 bytes, with
                        // progress 0, 0.41 and 0.82 before each block.
                        if (left > BufSize)
                            bytes = BufSize;
                        else
                            bytes = (int)(left);
                        left -= bytes;
                        m_SrcStream.Read(buf, 0, bytes);
                        m_DestStream.Write(buf, 0, bytes);
                    }
                    writer = new BinaryWriter(m_DestStream);
                }
                else
                {
                    writer = new BinaryWriter(m_SrcStream);
                }

                if (m_Cancel) goto _Exit;

                for (int i = 0; i < chunks.Length; i++)
                {
                    if (m_Cancel) goto _Exit;
                    chunks[i].Write(writer);
                }

                if (chunks.Length == 0)
                    goto _Exit;


                // 余剰なサイズを調整する
                BaseChunk last = chunks[chunks.Length-1];
                // The end is the last chunk's offset plus its size plus the 8-byte header: offset
                // 1000 and size 500 give 1508.
                long end = last.Offset + last.Size + 8;

                // The target is only shortened, never lengthened; an existing destination opened
                // with OpenOrCreate may hold old bytes past the copy.
                if (writer.BaseStream.Length > end)
                {
                    //部分的に上書きしていた場合は余剰なサイズを切断する
                    writer.BaseStream.SetLength(end);
                }
            }
            catch (IOException)
            {
                failed = true;
            }

            // Every path, cancelled, failed or not, reaches the callback; success is reported only
            // when the run was neither cancelled nor stopped by an I/O error.
            _Exit:

            if (CompleteProcess != null)
                CompleteProcess(!m_Cancel && !failed);

        }

        public static string GetDestFileName(string SrcFileName)
        {
            return Path.GetDirectoryName(SrcFileName) + "\\" + Path.GetFileNameWithoutExtension(SrcFileName) + "_repaired.avi";
        }

        /// <summary>
        /// Returns false while an earlier run has not been cleared by Fin; in overwrite mode
        /// DestFileName is ignored.
        /// </summary>
        public bool Start(String SrcFileName, String DestFileName, bool overwrite)
        {
            lock (this)
            {
                if (m_Thread != null)
                    return false;

                m_overwrite = overwrite;

                m_Reader = null;
                m_WriteProgress = 0;
                m_Cancel = false;

                if (overwrite)
                {
                    m_SrcStream = new FileStream(SrcFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, BufSize);
                }
                else
                {
                    m_SrcStream = new FileStream(SrcFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, BufSize);
                    m_DestStream = new FileStream(DestFileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite, BufSize);
                }

                m_Thread = new Thread(new ThreadStart(Process));
                m_Thread.Start();
            }

            return true;
        }

        public bool Start(String FileName, bool overwrite)
        {
            if (overwrite)
                return Start(FileName, null, overwrite);
            else
                return Start(FileName, GetDestFileName(FileName), overwrite);
        }

        /// <summary>
        /// The thread reference is copied under the lock and joined outside it, because the worker
        /// takes the same lock, so joining while holding it could deadlock.
        /// </summary>
        public void Fin()
        {
            Thread th;
            lock (this)
            {
                th = m_Thread;
            }
            if (th != null)
            {
                th.Join();
                lock (this)
                {
                    m_Thread = null;
                }
            }
        }

        /// <summary>
        /// While the reader walks, the cancel is forwarded to it. The callback reads the flag at
        /// the end, so a late Cancel still reports failure.
        /// </summary>
        public void Cancel()
        {
            lock (this)
            {
                if (m_Reader != null)
                    m_Reader.Cancel();
            }
            m_Cancel = true;
        }

        /// <summary>
        /// Streams are not closed by Process; the owner must call Dispose, after Fin, to release
        /// the files. A write that failed in Process fails again here when the stream flushes; the
        /// file is released all the same, and the run was already reported as failed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (m_SrcStream != null)
                {
                    m_SrcStream.Dispose();
                    m_SrcStream = null;
                }
                if (m_DestStream != null)
                {
                    m_DestStream.Dispose();
                    m_DestStream = null;
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
