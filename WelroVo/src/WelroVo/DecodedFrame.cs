/*
 * Wraps one decoded pixel array for caching: each constructor puts the array into its FrameBuffer,
 * either replacing the buffer or filling one of its slots. It then records the pixel request,
 * using a full-area default when none is given, and the output size that request yields for the
 * image. Accessors read through the FrameBuffer, SizeInBytes is the element count times the
 * element width, and Dispose releases the pool buffer unless the frame is marked cached.
 */
using System.Drawing;

namespace WelroVo
{
    /// <summary>
    /// Holds one decoded pixel buffer in exactly one of four forms (raw array, byte, ushort or uint
    /// pool buffer) inside a FrameBuffer, plus the size and request it was produced for.
    /// </summary>
    internal class DecodedFrame : CacheableItem, System.IDisposable
    {
        internal Size ActualSize;

        internal bool IsCached;
        internal WelroVo.Internal.PixelRequest Request;

        internal DecodedFrame(FrameBuffer a, DicomDataSet image)
            : this(a, image, null)
        {

        }

        /// <summary>
        /// Starts as an empty FrameBuffer so the typed constructors can fill one slot; the
        /// FrameBuffer constructor replaces it outright.
        /// </summary>
        private readonly FrameBuffer G = new FrameBuffer();

        internal DecodedFrame(FrameBuffer a, DicomDataSet image, WelroVo.Internal.PixelRequest res)
        {
            G = a;
            // When res is null the default request is full area, scale 1 and synchronous, with the
            // plane count taken from the image; ActualSize is derived from whichever request is
            // kept.
            Request = res ?? new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.FullArea, 1f, WelroVo.Enums.RequestType.Synchronous, 1, image.Planes);
            ActualSize = Request.GetOutputSize(image);
        }

        internal DecodedFrame(PixelBuffer<byte> a, DicomDataSet image)
            : this(a, image, null)
        {

        }


        internal DecodedFrame(PixelBuffer<byte> a, DicomDataSet image, WelroVo.Internal.PixelRequest res)
        {
            G.ByteBuffer = a;
            Request = res ?? new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.FullArea, 1f, WelroVo.Enums.RequestType.Synchronous, 1, image.Planes);
            ActualSize = Request.GetOutputSize(image);
        }


        internal DecodedFrame(System.Array a, DicomDataSet image)
            : this(a, image, null)
        {

        }

        internal DecodedFrame(System.Array a, DicomDataSet image, WelroVo.Internal.PixelRequest res)
        {
            G.RawData = a;
            Request = res ?? new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.FullArea, 1f, WelroVo.Enums.RequestType.Synchronous, 1, image.Planes);
            ActualSize = Request.GetOutputSize(image);
        }


        internal DecodedFrame(PixelBuffer<ushort> a, DicomDataSet image)
            : this(a, image, null)
        {

        }

        internal DecodedFrame(PixelBuffer<ushort> a, DicomDataSet image, WelroVo.Internal.PixelRequest res)
        {
            G.UShortBuffer = a;
            Request = res ?? new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.FullArea, 1f, WelroVo.Enums.RequestType.Synchronous, 1, image.Planes);
            ActualSize = Request.GetOutputSize(image);
        }


        internal DecodedFrame(PixelBuffer<uint> a, DicomDataSet image)
            : this(a, image, null)
        {

        }

        internal DecodedFrame(PixelBuffer<uint> a, DicomDataSet image, WelroVo.Internal.PixelRequest res)
        {
            G.UIntBuffer = a;
            Request = res ?? new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.FullArea, 1f, WelroVo.Enums.RequestType.Synchronous, 1, image.Planes);
            ActualSize = Request.GetOutputSize(image);
        }

        internal System.Array GetArray() => G.Data;

        /// <summary>
        /// Throws if no slot holds an array, since GetArray then returns null.
        /// </summary>
        internal System.Type Type => GetArray().GetType();

        internal byte[] GetBytes() => G.ByteArray;

        internal ushort[] GetUShorts() => G.UShortArray;

        internal uint[] GetUInts() => G.UIntArray;

        public override int SizeInBytes => GetByteLength();

        /// <summary>
        /// Bytes per element are 4, 2 or 1 by array type, and any other raw array type counts as 0;
        /// e.g. a ushort buffer of 262144 elements reports 524288. For pool buffers the count is
        /// the requested length, not the possibly longer array.
        /// </summary>
        internal int GetByteLength() => G.Data is uint[] ? G.Length * 4 : G.Data is ushort[] ? G.Length * 2 : G.Data is byte[] ? G.Length : 0;

        public int Length => G.Length;

        public void Dispose()
        {
            // While IsCached is true Dispose does nothing, so the cache keeps a usable array.
            if (IsCached)
                return;

            G.Dispose();
        }
    }
}
