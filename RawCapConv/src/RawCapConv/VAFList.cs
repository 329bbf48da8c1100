/*
 * Keeps the list of items built from input files, grouping files that share a stream ID into one
 * item, and renders thumbnail frames for complete items on one background thread. Parse and
 * StartRender put items on a queue guarded by lock(this), and an auto-reset gate wakes the render
 * thread. That thread takes one item at a time, binds its stream to a sample grabber and writes
 * scaled frames into the item's Thumbnail collection through the application dispatcher. Turning
 * EnableRender off clears the queue and bumps each item's render ID, so a render in progress stops
 * at its next frame. Dispose stops and joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Media;

namespace RawCapConv
{
    public class VAFList : IDisposable
    {
        private ObservableCollection<VAFListItem> m_List = new ObservableCollection<VAFListItem>();
        /// <summary>
        /// Items waiting for thumbnails; shared with the render thread and touched only under
        /// lock(this).
        /// </summary>
        private Queue<VAFListItem> m_RenderList = new Queue<VAFListItem>();
        private Thread m_RenderThread;
        /// <summary>
        /// Auto-reset gate the render thread waits on before each pass; each Set releases one pass.
        /// </summary>
        private AutoResetEvent m_RenderThreadGate;
        private bool m_RunningRender;
        private bool m_EnableRender;

        public ObservableCollection<VAFListItem> Array
        {
            get { return m_List; }
        }

        public bool EnableRender
        {
            get { return m_EnableRender; }
            set { SetEnableRender(value); }
        }

        private void SetEnableRender(bool value)
        {
            if (m_EnableRender != value)
            {
                m_EnableRender = value;
                if (m_EnableRender)
                {
                    lock (this)
                    {
                        foreach (var x in m_List)
                        {
                            // Items whose thumbnails are all rendered, or are already queued, are
                            // skipped so enabling twice does not render twice. An item stopped
                            // mid-render still has empty slots and is queued again.
                            if (x.CanBuild && (x.Thumbnail.Count == 0 || x.Thumbnail.Contains(null)) && !m_RenderList.Contains(x))
                            {
                                m_RenderList.Enqueue(x);
                            }
                        }
                        if (m_RenderList.Count > 0)
                        {
                            CreateThread();
                        }
                    }
                }
                else
                {
                    lock (this)
                    {
                        m_RenderList.Clear();
                        foreach (var x in m_List)
                        {
                            // The render loop compares this ID with the one it read at the start,
                            // so bumping it stops the item being rendered after its current frame.
                            x.m_RenderID++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only one render thread is ever created. The gate starts signalled so the first pass
        /// needs no Set, and later calls just wake the thread.
        /// </summary>
        private void CreateThread()
        {
            if (m_RenderThread == null)
            {
                m_RunningRender = true;
                m_RenderThreadGate = new AutoResetEvent(true);
                m_RenderThread = new Thread(ProcessRender);
                m_RenderThread.Name = "VAFList_ProcessRender";
                m_RenderThread.Start();
            }
            else
            {
                m_RenderThreadGate.Set();
            }
        }

        /// <summary>
        /// Files are grouped by the stream ID from RawCap_CheckStream and added by part number. An
        /// item enters the list only once its first part is accepted, and it is queued for
        /// rendering once CanBuild holds. The returned array holds only paths that fail the check
        /// and do not exist; unrecognised files that do exist are dropped silently.
        /// </summary>
        public string[] Parse(params string[] files)
        {
            List<string> lst = new List<string>();
            Guid id;
            uint part, parts, l;
            uint w;
            foreach (var path in files)
            {
                if (RCStreamLib.RawCap_CheckStream(path, out id, out part, out parts, out l, out w))
                {
                    var i = Query(id);
                    if (i == null)
                    {
                        i = new VAFListItem(this, id, parts);
                        if (i.Add(path, part))
                        {
                            m_List.Add(i);
                            if (i.CanBuild)
                            {
                                StartRender(i);
                            }
                        }
                    }
                    else
                    {
                        if (i.Add(path, part))
                        {
                            if (i.CanBuild)
                            {
                                StartRender(i);
                            }
                        }
                    }
                }
                else if (!System.IO.File.Exists(path))
                {
                    lst.Add(path);
                }
            }
            return lst.ToArray();
        }

        /// <summary>
        /// Linear search returning the first item with the ID, or null.
        /// </summary>
        private VAFListItem Query(Guid id)
        {
            foreach (var x in m_List)
            {
                if (x.ID == id) return x;
            }
            return null;
        }

        public void Remove(VAFListItem item)
        {
            m_List.Remove(item);
        }

        /// <summary>
        /// Does nothing while rendering is disabled, and an item already queued is not queued
        /// twice.
        /// </summary>
        public void StartRender(VAFListItem item)
        {
            if (!m_EnableRender) return;

            lock (this)
            {
                if (item.CanBuild && !m_RenderList.Contains(item))
                {
                    m_RenderList.Enqueue(item);
                    CreateThread();
                }
            }
        }

        /// <summary>
        /// Scales the frame to fit inside tWidth by tHeight, keeping its aspect ratio, using
        /// integer division. A 1920x1080 frame in 160x120 gives h = 160*1080/1920 = 90, which fits,
        /// so the result is 160x90. For a 1080x1920 frame, h would be 284, so h becomes 120 and w =
        /// 120*1080/1920 = 67.
        /// </summary>
        public static BitmapSource GetThumbnail(IRCSampleGrabber Grabber, long time, ThumbnailWorkBuffer WorkBuffer, int tWidth, int tHeight, Dispatcher dispatcher)
        {
            var thumbnail = GetThumbnail(Grabber, time, WorkBuffer, Dispatcher.CurrentDispatcher);
            if (thumbnail != null)
            {
                int w, h;
                h = (tWidth * WorkBuffer.Height) / WorkBuffer.Width;
                if (h <= tHeight)
                {
                    w = tWidth;
                }
                else
                {
                    h = tHeight;
                    w = (tHeight * WorkBuffer.Width) / WorkBuffer.Height;
                }
                if (thumbnail.Width != w || thumbnail.Height != h)
                {
                    thumbnail = new TransformedBitmap(thumbnail, new ScaleTransform(w / thumbnail.Width, h / thumbnail.Height));
                    // The scaled bitmap is copied into a WriteableBitmap of exactly w by h, so the
                    // result holds its own pixels rather than a transform over the source.
                    WriteableBitmap copy = new WriteableBitmap(w, h, 96, 96, thumbnail.Format, null);
                    copy.Lock();
                    try
                    {
                        thumbnail.CopyPixels(new System.Windows.Int32Rect(0, 0, (int)copy.Width, (int)copy.Height), copy.BackBuffer, copy.BackBufferStride * (int)copy.Height, copy.BackBufferStride);
                    }
                    finally
                    {
                        copy.Unlock();
                    }
                    thumbnail = copy;
                }
                // Freezing lets the bitmap be used on the target dispatcher's thread, which
                // differs from the thread that built it.
                if (dispatcher != Dispatcher.CurrentDispatcher)
                {
                    thumbnail.Freeze();
                    return thumbnail.GetAsFrozen() as BitmapSource;
                }
                return thumbnail;
            }
            return null;
        }

        /// <summary>
        /// Sizes the work buffer from the grabber's format only on the first call, while the buffer
        /// is still null; later calls reuse that size. Returns null for formats other than 24 or 32
        /// bits, or when no sample arrives.
        /// </summary>
        public static BitmapSource GetThumbnail(IRCSampleGrabber Grabber, long time, ThumbnailWorkBuffer WorkBuffer, Dispatcher dispatcher)
        {
            bool b;
            BitmapSource destformat;
            if (WorkBuffer.Buffer == IntPtr.Zero)
            {
                BITMAPINFOHEADER h;
                Grabber.GetFormat(out h, out b);
                if (!b) return null;
                switch (h.biBitCount)
                {
                    default:
                        return null;
                    case 24:
                    case 32:
                        WorkBuffer.Init(h.biWidth, h.biHeight, h.biBitCount);
                        break;
                }
            }
            // Seeks, starts and waits with the largest timeout; the Pause in finally runs whether
            // or not a sample was received.
            Grabber.SetPosition(time, out b);
            Grabber.Start(out b);
            Grabber.WaitForSample(WorkBuffer.Buffer, WorkBuffer.Width, WorkBuffer.Height, WorkBuffer.Bits, WorkBuffer.Stride, uint.MaxValue, out b);
            try
            {
                if (!b) return null;
            }
            finally
            {
                Grabber.Pause(out b);
            }
            switch (WorkBuffer.Bits)
            {
                case 32:
                    destformat = BitmapSource.Create(WorkBuffer.Width, WorkBuffer.Height, 96, 96, PixelFormats.Bgr32, null, WorkBuffer.Buffer, WorkBuffer.Stride * WorkBuffer.Height, WorkBuffer.Stride);
                    break;
                default:
                    destformat = BitmapSource.Create(WorkBuffer.Width, WorkBuffer.Height, 96, 96, PixelFormats.Bgr24, null, WorkBuffer.Buffer, WorkBuffer.Stride * WorkBuffer.Height, WorkBuffer.Stride);
                    break;
            }
            // Flips the image vertically to turn bottom-up frame rows the right way up.
            destformat = new TransformedBitmap(destformat, new ScaleTransform(1, -1));
            if (dispatcher != Dispatcher.CurrentDispatcher)
            {
                destformat.Freeze();
                return destformat.GetAsFrozen() as BitmapSource;
            }
            return destformat;
        }

        /// <summary>
        /// Reads the item's thumbnail size, count and render ID on the UI thread. The Thumbnail
        /// collection is resized there too, padded with null or trimmed so it holds exactly cnt
        /// slots.
        /// </summary>
        private void GetThumbnail(IRCSampleGrabber Grabber, VAFListItem item)
        {
            int cnt = 0;
            int tWidth = 0;
            int tHeight = 0;
            int CurrentID = 0;
            System.Windows.Application.Current.Dispatcher.Invoke(new ThreadStart(() =>
            {
                tWidth = item.m_ThumbnailWidth;
                tHeight = item.m_ThumbnailHeight;
                cnt = item.m_ThumbnailCount;
                CurrentID = item.m_RenderID;
                while (item.Thumbnail.Count > cnt)
                {
                    item.Thumbnail.RemoveAt(item.Thumbnail.Count - 1);
                }
                while (item.Thumbnail.Count < cnt)
                {
                    item.Thumbnail.Add(null);
                }
            }));

            if (cnt <= 0) return;
            bool b;
            using (ThumbnailWorkBuffer WorkBuffer = new ThumbnailWorkBuffer())
            {
                long stop;
                Grabber.GetStopPosition(out stop, out b);
                if (!b) return;
                for (int i = 0; i < cnt; i++)
                {
                    if (item.m_RenderID != CurrentID)
                    {
                        break;
                    }
                    // Frames are spaced evenly from the start: stop 1000 and cnt 4 give times 0,
                    // 250, 500 and 750, so the stop position itself is never sampled.
                    long time = (stop * i) / cnt;
                    var dest = GetThumbnail(Grabber, time, WorkBuffer, tWidth, tHeight, System.Windows.Application.Current.Dispatcher);
                    if (dest != null)
                    {
                        // Invoke is synchronous, so the captured loop variable i still holds this
                        // frame's index. The bounds check covers the collection shrinking in the
                        // meantime.
                        System.Windows.Application.Current.Dispatcher.Invoke(new ThreadStart(() =>
                        {
                            if (i < item.Thumbnail.Count)
                            {
                                item.Thumbnail[i] = dest;
                            }
                        }));
                    }
                }
                Grabber.Stop(out b);
            }
        }

        private void ProcessRender()
        {
            try
            {
                IRCSampleGrabber Grabber = null;
                try
                {
                    // Each pass waits on the gate and takes at most one item, re-signalling the
                    // gate after a dequeue so the next pass runs without waiting. Once the queue
                    // is empty, the gate stays unsignalled and the thread blocks.
                    while (m_RunningRender)
                    {
                        m_RenderThreadGate.WaitOne();
                        bool b;
                        // The grabber is created once and reused for every item; if creation
                        // fails, the queue is dropped and the thread ends.
                        if (Grabber == null && !RCStreamLib.RawCap_CreateRCSampleGrabber(out Grabber))
                        {
                            lock (this)
                            {
                                m_RenderList.Clear();
                                return;
                            }
                        }
                        VAFListItem item = null;
                        bool dequeued = false;
                        lock (this)
                        {
                            if (m_RenderList.Count > 0)
                            {
                                item = m_RenderList.Dequeue();
                                dequeued = true;
                                m_RenderThreadGate.Set();
                            }
                        }
                        if (dequeued)
                        {
                            try
                            {
                                if (item != null && !item.Broken)
                                {
                                    IRCStreamReader strm = item.CreateRCStream();
                                    if (strm != null)
                                    {
                                        try
                                        {
                                            Grabber.BindStream(strm, out b);
                                            if (b)
                                            {
                                                GetThumbnail(Grabber, item);
                                            }
                                        }
                                        finally
                                        {
                                            Marshal.ReleaseComObject(strm);
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                            // Runs for every dequeued item, failed or not, because errors while
                            // rendering are swallowed by the empty catch. This way the grabber
                            // never stays bound to an old stream and the rest of the queue still
                            // renders.
                            Grabber.BindStream(null, out b);
                        }
                        GC.Collect();
                    }
                }
                finally
                {
                    if (Grabber != null)
                    {
                        Marshal.ReleaseComObject(Grabber);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Debug.Log.ThreadException(ex);
            }
        }

        public void Dispose()
        {
            // The cleared flag and queue make the woken thread finish its current pass and then
            // leave the loop.
            m_RunningRender = false;
            lock (this)
            {
                m_RenderList.Clear();
            }
            if (m_RenderThreadGate != null)
            {
                m_RenderThreadGate.Set();
            }
            if (m_RenderThread != null)
            {
                // Joining while pumping messages lets a pending Dispatcher.Invoke from the render
                // thread run; a plain Join on the UI thread would wait on it forever.
                while (m_RenderThread.Join(1) == false)
                {
                    Common.Windows.MessagePump.Process();
                }
                m_RenderThreadGate.Close();
            }
        }
    }
}
