/*
 * Supplies pixel data for a data set whose frames arrive progressively, decoding with the data
 * set's original transfer syntax. A frame request first checks the cache while holding a lock on
 * the data set. If the frame is not cached, it obtains a decompressor and lets it choose the zoom
 * it can serve. A synchronous request that is not yet fully decompressed is queued on JpipHandler,
 * and the caller blocks until the request's event is signalled. Any exception recorded on the
 * request is rethrown; otherwise the decompressor fills a newly sized buffer.
 */
using System.Collections.Concurrent;
using System.Drawing;
using WelroVo.Enums;
using WelroVo.IO;
using WelroVo.Utility;
using WelroVo.InternalCodecs.JPEG2000;
using WelroVo.Codecs;

namespace WelroVo.Internal
{
    class CPixelDataProgressive : CPixelData
    {
        DicomDataSet parent;
        public CPixelDataProgressive(DicomDataSet ds)
        {
            parent = ds;
            m_SourceTransferSyntax = ds.OriginalTS;
        }
        /// <summary>
        /// The cache check, decompressor lookup and zoom adjustment run under the data set lock;
        /// buffer allocation, waiting and decoding run outside it.
        /// </summary>
        internal override PixelContent UncompressedAddressNative(int frame, DicomDataSet parent, PixelRequest request, bool Cache)
        {
            IDecompressor decompressor;
            lock(parent)
            {
                // With no request given, it asks for the full area at zoom 1, synchronously, for
                // this frame and all of the data set's planes.
                if (request == null) request = new PixelRequest(PixelRequest.FullArea, 1f, RequestType.Synchronous, frame, parent.Planes);
                PixelContent cachedContent;
                if (Cached(frame, out cachedContent, request, parent))
                    return cachedContent;
            
                decompressor=parent.DecompressorObject(SourceTransferSyntax, frame, true);
                PixelRequest bestrequest = decompressor.BestRequest(request.Zoom, request.Synchronous, parent, request.Frame);
                // The zoom is overwritten before ScaledSize is computed, so the buffer is sized
                // for the zoom the decompressor will actually produce.
                request.Zoom = bestrequest.Zoom;
            }
            Size size = request.ScaledSize(parent);
            // For example, a scaled size of 512x512 with 1 component and 2 bytes per sample gives
            // 512*512*1*2 = 524,288 bytes.
            byte[] img = new byte[size.Width * size.Height * request.Components * parent.Bytes];
            DecompressionArguments a = new DecompressionArguments(parent, null, img, parent.OriginalTS, request, frame, parent.FrameCount);
            IProgressiveDecompressor pd = decompressor as IProgressiveDecompressor;
            if (request.Synchronous == RequestType.Synchronous)
            {
                if (!pd.AlreadyFullyDecompressed(request))
                {
                    JpipHandler.Add(new ExplicitQueueItem(parent, request, 20000, true, true, frame));
                    // Blocks the calling thread until the queued item signals the request's event.
                    request.Event.WaitOne();
                }
            }
            // A failure recorded during the queued work is rethrown here, so the decode below
            // never runs on a failed request.
            if (request.exceptionholder != null && request.exceptionholder.e != null)
                throw request.exceptionholder.e;
            decompressor.Decompress(a);
            return new PixelContent(img, parent, request);
        }

        internal override long ActualFrameCount(DicomDataSet Parent)
        {
            return parent.FrameCount;
        }
    }
}
