using WelroVo.Internal;

using System;
using System.Collections.Generic;
using System.Threading;

namespace WelroVo.InternalCodecs.JPEG2000
    {
    /// <summary>
    ///   An item in the progressive job queue - based on the <see cref="PixelRequest" />
    ///   instance, with some extra progressive information.
    /// </summary>
    internal abstract class ProgressiveQueueItem
    {
        #region Member Variables
        //
        // Section: Member Variables

        /// <summary>
        /// Holds the weak reference to the instance associated with this progressive job queue item
        /// </summary>
        private readonly WeakReference ds;
        /// <summary>
        /// Holds a value indicating whether this <see cref="ProgressiveQueueItem" /> is a <see langword="get"/> operation
        /// </summary>
        private bool isGet;
        /// <summary>
        /// Holds a value indicating whether this <see cref="ProgressiveQueueItem"/> decompresses or not
        /// </summary>
        private bool decompress;
        /// <summary>
        /// Holds the decompressor, which implements
        /// <see cref="T:WelroVo.Codecs.IProgressiveDecompressor" />
        /// </summary>
        private readonly WelroVo.Codecs.IProgressiveDecompressor decompressor;
        #endregion Member Variables
        #region Constructor
        //
        // Section: Constructor

        /// <summary>
        ///   Initialises a new instance of the <see cref="ProgressiveQueueItem" /> class.
        /// </summary>
        /// <param name="im">The image which this item is attached to.</param>
        /// <param name="get">If set to <see langword="true" />, indicate that this is a GET request.</param>
        /// <param name="decomp">if set to <see langword="true" />, decompress the image. Set to <see langword="false" />
        ///   if only the jpip request output is required.</param>
        /// <param name="Frame">The frame being requested.</param>
        protected ProgressiveQueueItem(ImageRenderer im, bool get, bool decomp, int Frame)
            {
            // Held weakly so a queued job never keeps the image, and its pixel data, alive; once
            // the image is collected, Image and DataSet return null.
            ds = new WeakReference(im);
            this.Get = get;
            this.Decompress = decomp;

            // The decoder is resolved once, at construction, for the given frame from the
            // dataset's original transfer syntax; the "as" cast leaves it null when that decoder
            // is not progressive.
            if (DataSet != null)
                decompressor = DataSet.GetDecompressor(DataSet.OriginalTS, Frame, false)
                            as WelroVo.Codecs.IProgressiveDecompressor;
            }


        /// <summary>
        /// Initializes a new instance of the <see cref="ProgressiveQueueItem" /> class.
        /// </summary>
        /// <param name="im">The dataset.</param>
        /// <param name="get">if set to <see langword="true" />, indicate that this is a GET request.</param>
        /// <param name="decomp">if set to <see langword="true" />, decompress the image.</param>
        /// <param name="Frame">The frame.</param>
        protected ProgressiveQueueItem(DicomDataSet im, bool get, bool decomp, int Frame)
            {
            ds = new WeakReference(im);
            this.Get = get;
            this.Decompress = decomp;

            // Same lookup as the image constructor; the dataset can already be gone by the time
            // DataSet reads the weak target.
            if (DataSet != null)
                decompressor = DataSet.GetDecompressor(DataSet.OriginalTS, Frame, false)
                            as WelroVo.Codecs.IProgressiveDecompressor;
            }
        #endregion Constructor
        #region Properties
        //
        // Section: Properties

        /// <summary>
        /// Gets or sets a value indicating whether [get].
        /// </summary>
        /// <value><see langword="true"/> if [get]; otherwise, <see langword="false"/>.</value>
        internal bool Get
            {
            get
                {
                return isGet;
                }
            set
                {
                isGet = value;
                }
            }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ProgressiveQueueItem"/> decompresses or not
        /// </summary>
        /// <value><c>true</c> if decompress; otherwise, <see langword="false"/>.</value>
        internal bool Decompress
            {
            get
                {
                return decompress;
                }
            set
                {
                decompress = value;
                }
            }

        /// <summary>
        ///   Gets the decompressor, which implements
        ///   <see cref="WelroVo.Codecs.IProgressiveDecompressor" />
        /// </summary>
        public WelroVo.Codecs.IProgressiveDecompressor Decompressor
            {
            get
                {
                return decompressor;
                }
            }

        /// <summary>
        ///   Gets the image this item is attached to.
        /// </summary>
        /// <value>The image.</value>
        public ImageRenderer Image
            {
            get
                {
                // Returns null when the item was built from a dataset rather than an image, or
                // after the image is collected.
                return ds.Target as ImageRenderer;
                }
            }

        /// <summary>
        /// Gets the <see cref="DicomDataSet"/> for this instance.
        /// </summary>
        /// <value>The data set, or <see langword="null"/> if the target is neither a dataset nor an image.</value>
        internal DicomDataSet DataSet
            {
            get
                {
                // Target is read several times here; if the object is collected between reads, the
                // later read gives null and this falls through to return null.
                if (ds.Target is DicomDataSet)
                    return ds.Target as DicomDataSet;

                // An image target is unwrapped to its own dataset, so both constructors yield a
                // DataSet.
                if (ds.Target is ImageRenderer)
                    return (ds.Target as ImageRenderer).DataSet;
                return null;
                }
            }
        #endregion Properties
        #region Methods
        //
        // Section: Methods
        /// <summary>
        /// Marks the work for this item as done on the given decompressor, using the
        /// <see cref="ProgressiveQueueItem.Get" /> and <see cref="ProgressiveQueueItem.Decompress" /> options.
        /// </summary>
        /// <param name="jpp">The decompressor on which the work was done.</param>
        public void DoneOneAction(WelroVo.Codecs.IProgressiveDecompressor jpp)
            {
            // Locks on the shared JpipHandler list, so work-done marks on a decoder are serialised
            // with other code that takes the same lock.
            lock (JpipHandler.List)
                {
                jpp.MarkWorkDone(Get, Decompress);
                }
            }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
            {
            // Request is tested for null because a subclass may not have one, and this string is
            // used for diagnostics.
            return GetType()?.ToString() + " P=" + Priority
                + ":" + (Request == null ? "NULL" : Request.ToString());
            }
        /// <summary>
        /// Processes the queue entry
        /// </summary>
        /// <returns><c>true</c> if the process was successful, otherwise <c>false</c></returns>
        public bool Process()
            {
            // Decompressor can be null if the dataset was already collected when the item was
            // built, or if the decoder for the original transfer syntax is not progressive; this
            // method assumes it is set, unlike MarkWorkToDo.
            WelroVo.Codecs.IProgressiveDecompressor jpd = Decompressor;
            bool             b   = jpd.Process(this);
            // The work is marked done whether or not Process succeeded, so every MarkWorkToDo is
            // matched once and the decoder's pending-work bookkeeping does not leak on a failed
            // pass.
            DoneOneAction(jpd);
            // Waiters on the request's event are woken only on success; after a failed pass they
            // keep waiting for a later item.
            if (b)
                Request.Event.Set();

            return b;
            }


        /// <summary>
        /// Marks the queue item to be worked on.
        /// </summary>
        internal void MarkWorkToDo()
            {
            // With no decoder there is nothing to record, so queuing such an item is silently a
            // no-op here.
            if (Decompressor != null)
                Decompressor.MarkWorkToDo(Get, Decompress);
            }
        /// <summary>
        /// Gets the <see cref="PixelRequest"/> connected with this progressive queue item
        /// </summary>
        /// <value>
        ///   The <c>PixelRequest</c>.
        /// </value>
        public abstract PixelRequest Request
            { get; }

        /// <summary>
        /// Gets the priority.
        /// </summary>
        /// <value>The priority.</value>
        public abstract int Priority
            { get; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="ProgressiveQueueItem"/> is <c>volatile</c> or not
        /// </summary>
        /// <value><c>true</c> if volatile; otherwise, <c>false</c>.</value>
        public abstract bool Volatile
            { get; }

        #endregion Methods
        }
    }
