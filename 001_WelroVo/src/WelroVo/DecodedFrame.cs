using System.Drawing;

namespace WelroVo
{
    /// <summary>
    /// Holds one decoded pixel buffer in exactly one of four forms (raw array, byte, ushort or uint
    /// pool buffer) inside a ReusableGeneric, plus the size and request it was produced for.
    /// </summary>
    internal class PixelContent : CacheableItem, System.IDisposable
    {
        internal Size ActualSize;

        /// <summary>
        /// When true, Dispose leaves the buffer alone, so a cached entry keeps its array until this
        /// flag is cleared.
        /// </summary>
        internal bool Cached;
        internal WelroVo.Internal.PixelRequest resolution;

        /// <summary>
        /// Passes a null request, so the full-area default below applies.
        /// </summary>
        internal PixelContent(ReusableGeneric a, DicomDataSet image)
            : this(a, image, null)
        {

        }

        /// <summary>
        /// The shared-generic constructor replaces this instance, while the typed constructors fill
        /// one slot of it.
        /// </summary>
        private readonly ReusableGeneric G = new ReusableGeneric();

        internal PixelContent(ReusableGeneric a, DicomDataSet image, WelroVo.Internal.PixelRequest res)
        {
            G = a;
            // Without an explicit request this falls back to the full area at scale 1,
            // synchronous, with every plane of the image.
            resolution = res ?? new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.FullArea, 1f, WelroVo.Enums.RequestType.Synchronous, 1, image.Planes);
            // Derived from the request, so a scaled or partial request gives a size smaller than
            // the image.
            ActualSize = resolution.ScaledSize(image);
        }

        internal PixelContent(Reusable<byte> a, DicomDataSet image)
            : this(a, image, null)
        {

        }


        internal PixelContent(Reusable<byte> a, DicomDataSet image, WelroVo.Internal.PixelRequest res)
        {
            G.databyte = a;
            resolution = res ?? new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.FullArea, 1f, WelroVo.Enums.RequestType.Synchronous, 1, image.Planes);
            ActualSize = resolution.ScaledSize(image);
        }


        internal PixelContent(System.Array a, DicomDataSet image)
            : this(a, image, null)
        {

        }

        internal PixelContent(System.Array a, DicomDataSet image, WelroVo.Internal.PixelRequest res)
        {
            G.RawData = a;
            resolution = res ?? new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.FullArea, 1f, WelroVo.Enums.RequestType.Synchronous, 1, image.Planes);
            ActualSize = resolution.ScaledSize(image);
        }


        internal PixelContent(Reusable<ushort> a, DicomDataSet image)
            : this(a, image, null)
        {

        }

        internal PixelContent(Reusable<ushort> a, DicomDataSet image, WelroVo.Internal.PixelRequest res)
        {
            G.datashort = a;
            resolution = res ?? new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.FullArea, 1f, WelroVo.Enums.RequestType.Synchronous, 1, image.Planes);
            ActualSize = resolution.ScaledSize(image);
        }


        internal PixelContent(Reusable<uint> a, DicomDataSet image)
            : this(a, image, null)
        {

        }

        internal PixelContent(Reusable<uint> a, DicomDataSet image, WelroVo.Internal.PixelRequest res)
        {
            G.datauint = a;
            resolution = res ?? new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.FullArea, 1f, WelroVo.Enums.RequestType.Synchronous, 1, image.Planes);
            ActualSize = resolution.ScaledSize(image);
        }

        internal System.Array Data => G.Data;

        /// <summary>
        /// Throws if no buffer is set, because Data is then null.
        /// </summary>
        internal System.Type Type => Data.GetType();

        internal byte[] ByteArray => G.ByteArray;

        internal ushort[] UShortArray => G.UShortArray;

        internal uint[] UIntArray => G.UIntArray;

        /// <summary>
        /// Counts elements times element width, e.g. 1000 ushort elements give 2000 bytes; any
        /// other array type reports 0.
        /// </summary>
        public override int SizeInBytes => Data is uint[] ? G.Length * 4 : Data is ushort[] ? G.Length * 2 : Data is byte[] ? G.Length : 0;

        /// <summary>
        /// For pooled buffers this is the requested length, which can be shorter than the array
        /// itself.
        /// </summary>
        public int Length => G.Length;

        /// <summary>
        /// A disposed pooled buffer may be handed to another caller, so its arrays must not be used
        /// after this.
        /// </summary>
        public void Dispose()
        {
            if (Cached)
                return;

            G.Dispose();
        }
    }
}
