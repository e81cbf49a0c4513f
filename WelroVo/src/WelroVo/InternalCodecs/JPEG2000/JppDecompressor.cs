/*
 * Fetches a JPEG 2000 image for a DICOM data set as a JPIP stream over HTTP, stores the received
 * messages in data-bins sorted by message class and bin ID, and feeds them to a J2K decoder in
 * steps. A queue worker calls Process, which downloads with DoGet and then decodes with
 * DoDecompress. The scheduler pairs MarkWorkToDo with MarkWorkDone so that the Needs methods can
 * refuse to start duplicate work. Each download sets DataToProcess, and UnpackData clears it after
 * the headers are parsed and precinct data has been passed to the decoder. Requests already served
 * are kept in two lists, and later requests that those cover are skipped.
 */
namespace WelroVo.InternalCodecs.JPEG2000
{
    using WelroVo.Codecs;
    using WelroVo.Enums;
    using WelroVo.Internal;

    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Threading;

    internal class JppDecompressor : Jpeg2000Base, IProgressiveDecompressor
    {
        /// <summary>
        /// Data-bins per JPIP message class. AddJPPData indexes this dictionary by the class parsed
        /// from each message, so only these five classes can be stored.
        /// </summary>
        private readonly Dictionary<MessageClassType, BinSet> BinTypes = new Dictionary<MessageClassType, BinSet>();
        /// <summary>
        /// Guards the two request lists and the status flags. It is never held while another lock
        /// here is being taken. It is entered again from inside itself, as when DownloadStatus
        /// calls AlreadyFullyDownloaded, which Monitor locks allow.
        /// </summary>
        private readonly object FlagLock = new object();
        private readonly List<PixelRequest> FullyDecompressedRequests = new List<PixelRequest>();
        private readonly List<PixelRequest> FullyDownloadedRequests = new List<PixelRequest>();
        private readonly DicomDataSet parent;
        private readonly string URL;
        private int Frame1;
        internal int LastJpipRequestSize;

        /// <summary>
        /// Set once the main header and every tile header have been parsed. Manual reset keeps it
        /// set, so WaitOne(0) works as a non-blocking test.
        /// </summary>
        private readonly EventWaitHandle GotHeaderAlready =
          new EventWaitHandle(false, EventResetMode.ManualReset);

        private readonly object downloadLock = new object();
        private readonly object decompLock = new object();

        internal JppDecompressor(DicomDataSet Parent, Stream ImportStream, int Frame)
        {
            parent = Parent;
            Frame1 = Frame;
            // All five classes are created up front because AddJPPData and SetupJ2KHeaderfromJpip
            // index BinTypes directly.
            BinTypes[MessageClassType.MainHeader] = new BinSet();
            BinTypes[MessageClassType.Metadata] = new BinSet();
            BinTypes[MessageClassType.Precinct] = new BinSet();
            BinTypes[MessageClassType.Tile] = new BinSet();
            BinTypes[MessageClassType.TileHeader] = new BinSet();
            URL = parent[WelroVo.Enums.Keyword.PixelDataProviderURL].ToString();
            // Starting length for asynchronous requests; JpipString grows it after each use.
            LastJpipRequestSize = Parent.m_JpipRequestSize;
            // An imported JPP-stream is read into the data-bins as a JPIP response is.
            if (ImportStream != null)
            {
                AddJPPData(ImportStream);
                DataToProcess = true;
                UnpackData();
            }
        }

        internal DateTime LastActioned
        {
            get
            {
                return lastActioned;
            }

            set
            {
                lastActioned = value;
            }
        }

        private JpipStatus JpipStatus
        {
            get
            {
                return m_JpipStatus;
            }

            set
            {
                Log("Setting JpipStatus =" + value.ToString());
                m_JpipStatus = value;
            }
        }

        public int ImplicitPriority()
        {
            // Recently active decompressors rank higher. For example, a last action 2 s ago gives
            // 5000 - 2000/10 = 4800, and after 50 s the value reaches 0 and then goes negative.
            return 5000 - (int)(DateTime.Now.Subtract(LastActioned).TotalMilliseconds / 10);
        }

        public bool NeedsDownloadNow(PixelRequest Request)
        {
            // A nonzero BeingGotCount means a download is already queued or running for this
            // image.
            return (!AlreadyFullyDownloaded(Request)) && (BeingGotCount == 0);
        }

        public bool NeedsDecompressionNow(PixelRequest Request)
        {
            if (AlreadyFullyDecompressed(Request))
            {
                return false;
            }

            // If no new bytes have arrived since the last unpack, decoding again would add
            // nothing.
            if (!DataToProcess)
            {
                return false;
            }

            return BeingDecompressedCount == 0;
        }

        public void Log(string p)
        {
            string txt = Thread.CurrentThread.Name + "(" + parent.InternalID + "):" + p;
            DicomLogger.LogMessage(null, LogLevel.JPIP, txt);
        }

        public object DownloadLock
        {
            get { return downloadLock; }
        }

        public object DecompLock
        {
            get { return decompLock; }
        }

        public void StatusUpdate(PixelRequest pixelRequest)
        {
            Log("Calling StatusUpdate: " + DownloadStatus(pixelRequest));
            Jpip.NotifyProgress(parent, pixelRequest, DownloadStatus(pixelRequest));
        }

        public override PixelRequest BestRequest(float Zoom, RequestType Sync, DicomDataSet parent, int Frame)
        {
            int ds;

            // With no parsed header, only synchronous callers get a request; the others get null.
            if (j2k == null && Sync != RequestType.Synchronous)
            {
                return null;
            }

            if (GotHeaderAlready.WaitOne(0) && j2k != null)
            {
                // Once every header is known, the decoder picks the downsampling level and SIZ
                // gives the component count. A level of 2 gives a scale of 1/(1<<2) = 0.25.
                ds = j2k.BestDownSample(Zoom);
                return new PixelRequest(PixelRequest.FullArea, 1.0f / (1 << ds), Sync, Frame, j2k.siz.Csiz);
            }

            // Before the headers are known, the level is estimated from the zoom alone, and the
            // plane count comes from the data set.
            ds = Utils.Log2((int)(1.0f / Zoom));
            return new PixelRequest(PixelRequest.FullArea, 1.0f / (1 << ds), Sync, Frame, parent.Planes);
        }

        public object LockObject()
        {
            return this;
        }

        public bool Process(ProgressiveQueueItem progressiveQueueItem)
        {
            PixelRequest request = progressiveQueueItem.Request;

            if (progressiveQueueItem.Get)
            {
                // A status above 2 ends processing here: the request is not recorded as downloaded
                // and no decode runs.
                if (DoGet(progressiveQueueItem) > 2)
                {
                    return false;
                }

                lock (FlagLock)
                {
                    FullyDownloadedRequests.Add(request);
                }
            }

            if (progressiveQueueItem.Decompress)
            {
                DoDecompress(progressiveQueueItem);
            }

            return true;
        }

        public bool AlreadyFullyDecompressed(PixelRequest pr)
        {
            lock (FlagLock)
            {
                foreach (PixelRequest done in FullyDecompressedRequests)
                {
                    if (done.Covers(pr))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public ProgressiveStatus DownloadStatus(PixelRequest Request)
        {
            lock (FlagLock)
            {
                if (JpipStatus == JpipStatus.Complete)
                {
                    return ProgressiveStatus.WholeImage;
                }

                if (!GotAnything)
                {
                    return ProgressiveStatus.NotStarted;
                }

                if (AlreadyFullyDownloaded(Request))
                {
                    return ProgressiveStatus.RequiredResolution;
                }
            }

            return ProgressiveStatus.Incomplete;
        }

        public override DecompressStatus DecompressState(PixelRequest Request)
        {
            lock (FlagLock)
            {
                if (AlreadyFullyDecompressed(Request))
                {
                    return DecompressStatus.Complete;
                }
            }

            return DecompressStatus.None;
        }

        public int CalculatedFrameCount()
        {
            // Returns int.MaxValue, so this decompressor places no limit on the frame count.
            return 0x7fffffff;
        }

        private void SetupJ2KHeaderfromJpip()
        {
            if (j2k == null)
            {
                // The main header is bin 0 of its class. Parsing waits until that bin is complete;
                // until then j2k stays null and the next UnpackData tries again.
                BinStream s = BinTypes[MessageClassType.MainHeader].bins[0].ToStream();
                if (!s.Complete)
                {
                    return;
                }

                s.ToArray();
                J2K k2J = new J2K(s, StreamType.JPP, parent);
                k2J.ReadImage(false);
                k2J.SetupIntArrays();
                // j2k is assigned only after the new decoder is set up, so the null checks
                // elsewhere never see a half-built one.
                j2k = k2J;
            }

            bool incomplete = false;
            Tile[] Tiles = j2k.Tiles;
            for (int ss = 0; ss < Tiles.Length; ss++)
            {
                Tile currentTile = Tiles[ss];
                // Tiles that already have ActiveCOD were parsed on an earlier call, so repeated
                // calls only retry pending tiles.
                if (currentTile.ActiveCOD != null)
                {
                    continue;
                }

                j2k.CurrentTile = currentTile;
                if (BinTypes.ContainsKey(MessageClassType.TileHeader)
                    && BinTypes[MessageClassType.TileHeader].bins.ContainsKey(currentTile.index))
                {
                    BinStream tileStream = BinTypes[MessageClassType.TileHeader].bins[currentTile.index].ToStream();
                    if (!tileStream.Complete)
                    {
                        // An incomplete tile header keeps the event unset, but the remaining tiles
                        // are still processed.
                        incomplete = true;
                        continue;
                    }

                    j2k.SetStream(tileStream);
                }

                j2k.ReadImage(true);
                currentTile.SetupCache();
                j2k.ReadData(BinTypes[MessageClassType.Precinct]);
            }

            if (!incomplete)
            {
                GotHeaderAlready.Set();
            }
        }

        private byte AddJPPData(Stream ms)
        {
            // The class carries over between messages. A message whose header omits it reuses the
            // previous message's class, starting from Precinct.
            MessageClassType ct = MessageClassType.Precinct;

            while (ms.Position < ms.Length)
            {
                BinID id = BinID.Read(ms);
                bool auxInClassLength = false;
                int clen = int.MaxValue;

                if (id.isEOR)
                {
                    // The end-of-response message stops parsing. The byte after it is returned as
                    // the status.
                    break;
                }

                if (id.AdditionalVBAS == AdditionalVBASType.ClassOnly || id.AdditionalVBAS == AdditionalVBASType.Both)
                {
                    VBAS tcb = VBAS.Read(ms);
                    // The low bit flags an auxiliary value and the rest is the class; for example,
                    // a value of 9 gives class 4 with an auxiliary value.
                    ct = (MessageClassType)(int)(tcb.value / 2L);
                    auxInClassLength = (tcb.value & 1L) > 0L;
                }

                if (id.AdditionalVBAS == AdditionalVBASType.Both)
                {
                    // The codestream index is read and dropped, so every message goes into the
                    // same bin sets.
                    VBAS.Read(ms);
                }

                long boffset = VBAS.Read(ms).value;
                long blen = VBAS.Read(ms).value;

                if (auxInClassLength)
                {
                    clen = (int)VBAS.Read(ms).value;
                }

                // The offset must fit an int and the length must not run past the stream before
                // the buffer is allocated.
                if (boffset < 0L || boffset > int.MaxValue || blen < 0L || blen > ms.Length - ms.Position)
                {
                    throw new InvalidDataException("Invalid JPIP data-bin message header");
                }

                byte[] barr = Utils.NewByte(blen);
                ms.Read(barr, 0, (int)blen);
                BinTypes[ct].Create((int)id.ID);
                // Entries are keyed by byte offset, so a range that is sent again replaces the
                // earlier entry.
                BinTypes[ct].bins[(int)id.ID].Entries[(int)boffset] = new BinEntry(barr, boffset, blen, id.last, clen);
            }

            LastActioned = DateTime.Now;
            // If the stream ends with no byte after the loop, ReadByte returns -1. Cast to a byte
            // this becomes 255, which Process treats as a failure.
            return (byte)ms.ReadByte();
        }

        internal override bool IsProgressive()
        {
            return true;
        }

        public bool AlreadyFullyDownloaded(PixelRequest pr)
        {
            lock (FlagLock)
            {
                foreach (PixelRequest done in FullyDownloadedRequests)
                {
                    if (done.Covers(pr))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private volatile int BeingDecompressedCount;
        private volatile int BeingGotCount;
        internal string cd;
        private DateTime lastActioned;

        private void DoDecompress(ProgressiveQueueItem q)
        {
            Log("DoDecompress");
            PixelRequest request = q.Request;
            if (AlreadyFullyDecompressed(request))
            {
                Log("Decode not needed 22 !");
                return;
            }

            lock (DecompLock)
            {
                bool downloaded;
                lock (FlagLock)
                {
                    // The download state is read before unpacking. The request is then marked
                    // decoded only if all its data was already present when this decode began.
                    downloaded = AlreadyFullyDownloaded(request);
                }

                lock (DownloadLock)
                {
                    Log("unpacking");
                    UnpackData();
                }

                if (j2k == null)
                {
                    // A null decoder means the main header has not arrived yet. The method returns
                    // without recording anything, so a later pass decodes again.
                    return;
                }

                Log("About to Do decompression");
                if (j2k.DoDecompression(true, request))
                {
                    Log("Result was true");
                    // A true result means new pixels were produced, so the parent is told to
                    // refresh.
                    parent.ForceUpdate();
                }
                else
                {
                    Log("Decode not needed!");
                }

                lock (FlagLock)
                {
                    // The pending flag was cleared by UnpackData under the download lock, so data
                    // that arrived during the decode stays pending for the next one.
                    if (downloaded)
                    {
                        FullyDecompressedRequests.Add(request);
                    }
                }
            }
        }

        private int DoGet(ProgressiveQueueItem q)
        {
            PixelRequest request = q.Request;
            // Stays 2 when the request is already covered, so UpdateStatus treats it as a finished
            // download.
            byte status = 2;

            lock (DownloadLock)
            {
                string requestText = request != null ? request.ToString() : null;
                Log("Process - in - request = " + requestText + " : " + URL);

                if (!AlreadyFullyDownloaded(request))
                {
                    int failures = 0;
                    // With no channel yet, the first request asks for a new channel.
                    bool init = string.IsNullOrEmpty(cd);
                    HttpWebResponse resp;
                    while (true)
                    {
                        try
                        {
                            string req = JpipString(request, init);
                            // A provider URL may already hold a query (e.g. ?target=UID); with no
                            // channel yet there is no channel field.
                            resp = RequestJpipData(URL + (URL.Contains("?") ? "&" : "?") + (string.IsNullOrEmpty(cd) ? "" : cd + "&") + req);
                            Log("Req: " + req);
                            break;
                        }
                        catch (WebException)
                        {
                            // After a failure, the next attempt is sent as an initial request
                            // again. The third failure rethrows to the caller.
                            init = true;
                            failures++;
                            if (failures >= 3)
                            {
                                throw;
                            }
                        }
                    }

                    if (resp.Headers["JPIP-cnew"] != null)
                    {
                        // The first comma-separated field of JPIP-cnew is kept in cd and sent
                        // before every later query.
                        cd = resp.Headers["JPIP-cnew"].Split(',')[0];
                    }

                    Stream s = resp.GetResponseStream();
                    long total = 0;
                    MemoryStream ms = new MemoryStream();
                    byte[] buffer = new byte[4096];
                    int len;
                    // The whole body is buffered first because AddJPPData loops on the stream's
                    // Length.
                    while ((len = s.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, len);
                        total += len;
                    }

                    ms.Position = 0;
                    status = AddJPPData(ms);
                    Log(string.Format("JPIP: {0} Bytes received - Status={1}", total, status));
                    Log("Status = " + status);

                    lock (FlagLock)
                    {
                        // Any response over 3 bytes counts as new data. The |= keeps a flag set by
                        // an earlier, still unprocessed download.
                        DataToProcess |= total > 3;
                    }
                }

                lock (FlagLock)
                {
                    UpdateStatus(request, status);
                }
            }

            return status;
        }

        protected override void UnpackData()
        {
            // Called from the constructor and from DoDecompress under DownloadLock, so it never
            // runs during a download.
            if (!DataToProcess)
            {
                return;
            }

            if (!GotHeaderAlready.WaitOne(0))
            {
                SetupJ2KHeaderfromJpip();
            }

            if (j2k == null)
            {
                return;
            }

            j2k.ReadData(BinTypes[MessageClassType.Precinct]);
            // Cleared only after the precinct data has been passed on. If the main header is still
            // missing, the flag stays set for the next call.
            DataToProcess = false;
        }

        internal virtual string JpipString(PixelRequest req, bool init)
        {
            if (init)
            {
                // Initial request: whole stream for this frame, capped at the global initial size.
                // JPIP counts a target's codestreams from 0, one per frame, and req.Frame is 1-based.
                return "type=jpp-stream&tid=0&cnew=http&stream=" + (req.Frame - 1) + "&len=" + DicomGlobal.JpipInitialSize;
            }

            int req_len;
            if (req.Synchronous == RequestType.Synchronous)
            {
                // Synchronous requests ask for everything that remains, with no length cap.
                req_len = int.MaxValue;
            }
            else
            {
                req_len = LastJpipRequestSize;
                // If LastJpipRequestSize is 10000 and JpipInitialSize is 4000, this request uses
                // 10000. The stored size becomes max(11000, 16000) = 16000, and the next request
                // uses 16000 and then 17000.
                LastJpipRequestSize += DicomGlobal.JpipInitialSize / 4;
                LastJpipRequestSize = Math.Max(LastJpipRequestSize, DicomGlobal.JpipInitialSize * 4);
            }

            int width, height;
            if (j2k == null)
            {
                // Before the main header is parsed, the image size comes from the data set.
                Size sz = parent.Size;
                width = sz.Width;
                height = sz.Height;
            }
            else
            {
                width = (int)j2k.siz.Xsiz;
                height = (int)j2k.siz.Ysiz;
            }

            // Area is taken as fractions of the image. For example, a width of 2048 at zoom 0.5
            // gives fsiz 1024; an area with Left 0.25 and Width 0.5 gives roff 256 and rsiz 512.
            float ZoomedWidth = width * req.Zoom;
            float ZoomedHeight = height * req.Zoom;
            return string.Format("fsiz={0:d},{1:d}&rsiz={2:d},{3:d}&roff={4:d},{5:d}&len={6:d}",
              (int)ZoomedWidth, (int)ZoomedHeight, (int)(req.Area.Width * ZoomedWidth), (int)(req.Area.Height * ZoomedHeight),
              (int)(req.Area.Left * ZoomedWidth), (int)(req.Area.Top * ZoomedHeight), req_len);
        }

        private static HttpWebResponse RequestJpipData(string req)
        {
            HttpWebRequest REQ = (HttpWebRequest)WebRequest.Create(req);
            if (Jpip.ClientCertificate != null)
            {
                // The certificate is attached to every request when Jpip provides one.
                REQ.ClientCertificates.Add(Jpip.ClientCertificate);
            }

            return REQ.GetResponse() as HttpWebResponse;
        }

        private void UpdateStatus(PixelRequest request, int Status)
        {
            GotAnything = true;

            // Status 1 marks the whole image as received.
            if (Status == 1)
            {
                JpipStatus = JpipStatus.Complete;
                return;
            }

            // Status 2 also counts as complete when the request covers the full area at full
            // resolution; otherwise only part of the image has arrived.
            if (Status == 2 && request.Covers(new PixelRequest(PixelRequest.FullArea, 1.0f, request.Synchronous, request.Frame,
                  parent.Planes)))
            {
                JpipStatus = JpipStatus.Complete;
                return;
            }

            JpipStatus = JpipStatus.InProgress;
        }

        /// <summary>
        /// Each call must be matched by MarkWorkDone with the same flags. Otherwise
        /// NeedsDownloadNow and NeedsDecompressionNow keep returning false.
        /// </summary>
        public void MarkWorkToDo(bool Get, bool Decompress)
        {
            if (Decompress)
            {
                Interlocked.Increment(ref BeingDecompressedCount);
            }

            if (Get)
            {
                Interlocked.Increment(ref BeingGotCount);
            }
        }

        public void MarkWorkDone(bool Get, bool Decompress)
        {
            if (Decompress)
            {
                Interlocked.Decrement(ref BeingDecompressedCount);
            }

            if (Get)
            {
                Interlocked.Decrement(ref BeingGotCount);
            }
        }

        private JpipStatus m_JpipStatus;
        private bool GotAnything;
        internal bool DataToProcess;
    }
}
