using System.Linq;

namespace WelroVo.InternalCodecs.JPEG2000
{
  /// <summary>
  /// Region of interest decoding data.
  /// </summary>
  class RGN_Data
  {
    public ushort Crgn;
    public ushort Lrgn;
    public byte SPrgn;
    public byte Srgn;

    J2K j2k;

    // Read from stream
    public void Read(J2K j) { Exchange(j, J2K.Direction.READ); }

    // Write to stream
    public void Write(J2K j) { j.WriteMarker(MarkerType.RGN); Exchange(j, J2K.Direction.WRITE); }

    // Main method for reading / writing
    public void Exchange(J2K j, J2K.Direction d)
    {
      j2k = j;
      j2k.ExchangeShort(ref Lrgn, d);
      // Crgn is one byte when the image has fewer than 257 components and two bytes otherwise, so
      // siz must be read before this segment.
      if (j2k.siz.Csiz<257) j2k.ExchangeShortAsByte(ref Crgn, d);
      else j2k.ExchangeShort(ref Crgn, d);
      j2k.ExchangeByte(ref Srgn, d);
      j2k.ExchangeByte(ref SPrgn, d);
    }

  }
}
