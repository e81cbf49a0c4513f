using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Threading;

namespace WelroVo.InternalCodecs.JPEG2000
{
    /// <summary>
    /// This class takes care of JPIP download and decompression in a synchronized way.<para />
    /// It has a queue of ProgressiveQueueItems.  Each holds a request and a decompressor.<para />
    /// The holder classes are basic wrappers that hold a thread, and synchronize on a lock so they don't interfere with eachother, ie perform multiple downloads simultaneously. 
    /// </summary>
    internal static class JpipHandler
    {
        internal static List<ProgressiveQueueItem> List;

        #region Constructor and Methods
        static JpipHandler()
        {
            List = new List<ProgressiveQueueItem>();

            // Two pools of Jpip.JpipThreads threads each, one for general work and one limited to
            // decompression. Background threads do not keep the process alive.
            for (int x = 0; x < Jpip.JpipThreads; x++)
            {
                var d = new JpipThreadHolder();
                d.ID = "JC" + (x + 1);
                var t = new Thread(d.JpipThread);
                t.Name = "Jpip" + (x + 1);
                t.IsBackground = true;
                t.Start();
            }

            for (int x = 0; x < Jpip.JpipThreads; x++)
            {
                var d = new JpipThreadHolder();
                d.ID = "JCD" + (x + 1);
                d.IsDecomp = true;
                var t = new Thread(d.JpipThread);
                t.Name = "JpipDec" + (x + 1);
                t.IsBackground = true;
                t.Start();
            }
        }

        internal static void Trigger()
        {
        }

        internal static void Add(ProgressiveQueueItem item)
        {
            // Every access to List goes through this lock, which CheckList and requeueing also
            // take.
            lock (List)
            {
                JpipHandler.List.Add(item);
            }
        }

        /// <summary>
        /// Returns preferred item by priority or FIFO.
        /// </summary>
        internal static ProgressiveQueueItem Next(JpipThreadHolder holder)
        {
            ProgressiveQueueItem best = null;

            // Starts below every possible priority, so the first eligible item is always accepted.
            int p = int.MinValue;

            lock (List)
            {
                CheckList(List, ref best, ref p, holder);

                // Only a chosen item is taken off the queue and marked; a null result means no item
                // was eligible on this pass. An unfinished item is queued again by its thread.
                if (best != null)
                {
                    List.Remove(best);
                    best.MarkWorkToDo();
                }
            }

            return best;
        }

        /// <summary>
        /// Only probes the locks: each one taken with TryEnter is released before the method
        /// returns, so the chosen item's decompressor may be busy again by the time the caller uses
        /// it. Strict "&gt;" keeps the earlier item on equal priority, which gives FIFO order among
        /// ties.
        /// </summary>
        private static void CheckList(IEnumerable<ProgressiveQueueItem> list, ref ProgressiveQueueItem best, ref int p, JpipThreadHolder holder)
        {
            lock (list)
            {
                foreach (ProgressiveQueueItem d in list)
                {
                    // Decompression threads take only items that need decompressing; download
                    // threads take any item.
                    if (d.Priority > p && (!holder.IsDecomp || d.Decompress))
                    {
                        IProgressiveDecompressor lDecompressor = d.Decompressor;

                        if (lDecompressor == null)
                        {
                            best = d;

                            p = d.Priority;
                        }
                        else if (!d.Get || Monitor.TryEnter(lDecompressor.DownloadLock))
                        {
                            try
                            {
                                if (!d.Decompress || Monitor.TryEnter(lDecompressor.DecompLock))
                                {
                                    try
                                    {
                                        best = d;

                                        p = d.Priority;
                                    }
                                    finally
                                    {
                                        // Exits only when the matching TryEnter succeeded, because
                                        // this block is reached only after that call returned true
                                        // or no lock was requested.
                                        if (d.Decompress)
                                        {
                                            Monitor.Exit(lDecompressor.DecompLock);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // Same pairing as the inner lock: d.Get decides both whether the
                                // lock was taken and whether it is released.
                                if (d.Get)
                                {
                                    Monitor.Exit(lDecompressor.DownloadLock);
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region JpipThreadHolder
        internal class JpipThreadHolder : ILogTarget
        {
            #region Fields
            internal string ID;
            internal bool IsDecomp;
            #endregion

            #region READ_ONLY_PROPERTIES
            public string Label
            {
                get
                {
                    return ID;
                }
            }

            public LogLevel Level
            {
                get
                {
                    return DicomLogger.GetLevel();
                }
            }
            #endregion

            #region Methods

            internal void JpipThread()
            {
                // Declared outside the loop but reassigned for every item taken.
                IProgressiveDecompressor lLastDecompressor = null;

                while (true)
                {
                    ProgressiveQueueItem item = null;

                    try
                    {
                        item = JpipHandler.Next(this);

                        if (item == null)
                        {
                            //we need to reevaluate eventually so we dont totally stagnate, although decompression should not require any further download

                            Thread.Sleep(20);
                        }
                        else
                        {
                            lLastDecompressor = item.Decompressor;

                            bool lFinished;

                            // An item without a decompressor has nothing to process and counts as
                            // finished at once.
                            if (lLastDecompressor == null)
                            {
                                lFinished = true;
                            }
                            else
                            {
                                lLastDecompressor.Log("Q: " + item + ":" + item.Get + "/" + item.Decompress);

                                lFinished = item.Process();
                            }

                            if (lFinished)
                            {
                                // The waiting caller proceeds only once its request event is set.
                                item.Request.Event.Set(); //release the main thread so it can go on to decompress
                            }
                            else if (item is ExplicitQueueItem)
                            {
                                lock (JpipHandler.List)
                                {
                                    JpipHandler.List.Add(item);
                                }
                            }

                            if (lLastDecompressor != null)
                            {
                                lLastDecompressor.StatusUpdate(item.Request);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The loop keeps running after an error so one failing item does not stop
                        // the thread.
                        DicomLogger.LogMessage(this, LogLevel.ERROR, ex.Message);

                        //WE MUST set the wait handle, and/or inform the holding decompressor else the download thread will hang forever
                        if (item != null)
                        {
                            // The exception is stored before the event is set, so the released
                            // caller can see that the request failed.
                            item.Request.exceptionholder = new Utils.ExceptionHolder() { e = ex };
                            item.Request.Event.Set();
                        }
                    }
                }
            }
            #endregion
        }
        #endregion
    }
}
