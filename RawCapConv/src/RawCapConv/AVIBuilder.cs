/*
 * Converts a batch of VAFListItem entries into output files on a worker thread, one item at a
 * time, each through its own native converter, while a second thread polls that converter to
 * publish a progress fraction. The two threads share the current converter, the progress value and
 * the completed list, all guarded by lock(this). Start launches both threads. Cancel signals the
 * converter through a manual-reset event and then joins the threads, and Dispose cancels before
 * closing that event. StartBuild, EndBuild and FinBuilder are raised on the worker thread, not the
 * caller's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;

namespace RawCapConv
{
    public delegate void AVIBuilderEvent(VAFListItem item);

    internal class AVIBuilder : IDisposable
    {
        private VAFListItem[] m_List;
        private string m_OutDir;
        private Thread m_Thread;
        private Thread m_ProgressThread;
        /// <summary>
        /// Current native converter, or null between items. UpdateProgress reads it under
        /// lock(this), and Process clears it under the same lock before releasing the COM object,
        /// so the progress thread cannot call a released converter.
        /// </summary>
        private volatile IRCConverter m_Converter;
        /// <summary>
        /// Its native handle is passed to the converter's Process call, so setting it from Cancel
        /// lets a running conversion abort.
        /// </summary>
        private ManualResetEvent m_CancelEvent;
        private List<VAFListItem> m_CompletedList = new List<VAFListItem>();
        /// <summary>
        /// Checked before each item, so a cancel stops the batch at the next item even after the
        /// converter has returned.
        /// </summary>
        private volatile bool m_Cancel;
        private double m_Progress;
        /// <summary>
        /// Keeps UpdateProgress polling; Cancel clears it only after the worker thread has ended,
        /// so progress is tracked for the whole conversion.
        /// </summary>
        private volatile bool m_Running;
        private string m_DestFileName;
        private string m_SourceFileName;
        private string[] m_Description;
        /// <summary>
        /// Result code for a conversion stopped by the cancel event; such items are not added to
        /// the completed list.
        /// </summary>
        private const uint ERROR_OPERATION_ABORTED = 0x3E3;

        public event AVIBuilderEvent StartBuild;
        public event AVIBuilderEvent EndBuild;
        public event EventHandler FinBuilder;

        public string DestFileName
        {
            get { return m_DestFileName; }
        }
        public string SourceFileName
        {
            get { return m_SourceFileName; }
        }
        public string[] Description
        {
            get { return m_Description; }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while the worker keeps
        /// adding.
        /// </summary>
        public VAFListItem[] CompletedList
        {
            get
            {
                lock (this)
                {
                    return m_CompletedList.ToArray();
                }
            }
        }

        public double Progress
        {
            get
            {
                lock (this)
                {
                    return m_Progress;
                }
            }
        }

        /// <summary>
        /// Running is set here so the progress thread starts looping as soon as Start launches it.
        /// </summary>
        public AVIBuilder(VAFListItem[] list, string OutDir)
        {
            m_List = list;
            m_OutDir = OutDir;
            m_CancelEvent = new ManualResetEvent(false);
            m_Running = true;
        }

        public void Start()
        {
            m_Thread = new Thread(Process);
            m_Thread.Name = "AVIBuilder.m_Thread";
            m_Thread.Start();
            m_ProgressThread = new Thread(UpdateProgress);
            m_ProgressThread.Name = "AVIBuilder.m_ProgressThread";
            m_ProgressThread.Start();
        }

        /// <summary>
        /// The UI thread waits for the workers while pumping messages, so events raised through the
        /// dispatcher can still complete. Another thread waits plainly, but the converter thread
        /// itself (a FinBuilder handler) does not wait for its own end.
        /// </summary>
        public void Cancel()
        {
            m_Cancel = true;
            m_CancelEvent.Set();
            if (System.Windows.Application.Current.Dispatcher == System.Windows.Threading.Dispatcher.CurrentDispatcher)
            {
                if (m_Thread != null)
                {
                    while (m_Thread.Join(1) == false)
                    {
                        Common.Windows.MessagePump.Process();
                    }
                }
                m_Running = false;
                if (m_ProgressThread != null)
                {
                    while (m_ProgressThread.Join(1) == false)
                    {
                        Common.Windows.MessagePump.Process();
                    }
                }
            }
            else
            {
                if (m_Thread != null && m_Thread != Thread.CurrentThread)
                {
                    m_Thread.Join();
                }
                m_Running = false;
                if (m_ProgressThread != null)
                {
                    m_ProgressThread.Join();
                }
            }
        }

        private void Process()
        {
            try
            {
                // Items are processed in list order. If the stream or converter cannot be created,
                // the item is skipped and neither StartBuild nor EndBuild is raised.
                foreach (var x in m_List)
                {
                    if (m_Cancel) break;
                    System.IO.Stream strm = null;
                    IRCConverter conv = null;
                    try
                    {
                        strm = x.CreateStream();
                        var fn = x.GetOutFileName(m_OutDir);
                        // The stream must be a VAFStream_v2; any other type throws
                        // InvalidCastException, which the outer catch logs, ending the whole batch
                        // without FinBuilder.
                        if (strm != null && RCStreamLib.RawCap_CreateConverter(((VAFStream_v2)strm).NativeStream, fn, out conv))
                        {
                            lock (this)
                            {
                                m_Converter = conv;
                            }
                            var srclist = new List<string>();
                            foreach (var y in x.Array)
                            {
                                srclist.Add(y.Filename);
                            }
                            m_SourceFileName = string.Join("\r\n", srclist.ToArray());
                            m_DestFileName = fn;
                            m_Description = x.Description.ToArray();
                            if (StartBuild != null)
                            {
                                StartBuild.Invoke(x);
                            }
                            try
                            {
                                uint res;
                                // Blocks until the conversion ends or the cancel event is
                                // signalled; res is 0 on success.
                                m_Converter.Process(m_CancelEvent.SafeWaitHandle.DangerousGetHandle(), out res);
                                switch (res)
                                {
                                    // Only a zero result counts as completed; an abort or any
                                    // other code moves on to the next item.
                                    case 0:
                                        lock (this)
                                        {
                                            m_CompletedList.Add(x);
                                        }
                                        break;
                                    case ERROR_OPERATION_ABORTED:
                                    default:
                                        break;
                                }
                            }
                            finally
                            {
                                // EndBuild sits in finally, so it follows every StartBuild even if
                                // Process throws.
                                if (EndBuild != null)
                                {
                                    EndBuild.Invoke(x);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (strm != null) strm.Dispose();
                        // Progress is reset to zero between items, so a listener does not keep
                        // showing the previous item's fraction.
                        lock (this)
                        {
                            m_Converter = null;
                            m_Progress = 0;
                        }
                        if (conv != null)
                        {
                            Marshal.ReleaseComObject(conv);
                        }
                    }
                }
                // Raised after the loop whether it finished or was cancelled, but not when an
                // exception escapes to the catch below.
                if (FinBuilder != null)
                {
                    FinBuilder(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                Common.Debug.Log.ThreadException(ex);
            }
        }

        /// <summary>
        /// Every 10 ms, sets Progress to current divided by max from the converter (250 of 1000
        /// gives 0.25), or to zero while no converter is active.
        /// </summary>
        private void UpdateProgress()
        {
            while (m_Running)
            {
                lock (this)
                {
                    if (m_Converter != null)
                    {
                        long current;
                        long max;
                        m_Converter.GetProcessState(out current, out max);
                        m_Progress = (double)current / max;
                    }
                    else
                    {
                        m_Progress = 0;
                    }
                }
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            // Cancel joins both threads first, so the event is closed only after nothing can still
            // wait on its handle.
            Cancel();
            if (m_CancelEvent != null)
            {
                m_CancelEvent.Close();
                m_CancelEvent = null;
            }
        }
    }
}
