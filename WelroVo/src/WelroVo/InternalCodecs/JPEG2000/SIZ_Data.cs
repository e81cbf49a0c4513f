using System.Linq;

namespace WelroVo.InternalCodecs.JPEG2000
{
  // Image and tile size header data
  class SIZ_Data
  {
    public ushort Csiz;
    public ushort Lsiz;
    public ushort Rsiz;
    internal byte[] Ssiz;
    public uint XOsiz;
    public byte[] XRsiz;
    public uint XTOsiz;
    public uint YOsiz;
    public byte[] YRsiz;
    public uint YTOsiz;
    public uint Xsiz, Ysiz, XTsiz, YTsiz;

    private J2K j2k;

    /// <summary>
    /// Ceiling division of the area right of the tile origin; for Xsiz 1000, XTOsiz 0, XTsiz 256
    /// this gives 999/256+1 = 4 tiles.
    /// </summary>
    public uint NumXtiles { get { return (Xsiz - XTOsiz - 1) / XTsiz + 1; } }

    public uint NumYtiles { get { return (Ysiz - YTOsiz - 1) / YTsiz + 1; } }

    public uint NumXTiles { get { return (Xsiz - XTOsiz - 1) / XTsiz + 1; } }

    public uint NumYTiles { get { return (Ysiz - YTOsiz - 1) / YTsiz + 1; } }

    public void FromDataSet(DicomDataSet dataset, J2K j, WelroVo.Codecs.Jpeg2000CompressionOptions options)
    {
      j2k = j;
      Csiz = (ushort)dataset.Planes;
      // Fixed part is 38 bytes and each component adds three (Ssiz, XRsiz, YRsiz); for 3 planes
      // Lsiz is 47.
      Lsiz = (ushort)(38 + Csiz * 3);
      Rsiz = 0;
      // One tile covers the whole image, so the tile counts are always 1 when writing.
      Xsiz = XTsiz = (ushort) dataset.Size.Width;
      Ysiz = YTsiz = (ushort) dataset.Size.Height;
      XOsiz = XTOsiz = 0;
      YOsiz = YTOsiz = 0;
      Ssiz = Utils.NewByte(Csiz);
      XRsiz = Utils.NewByte(Csiz);
      YRsiz = Utils.NewByte(Csiz);

      // Plane info
      for (int c = 0; c < Csiz; c++)
      {
        // Ssiz holds depth minus one in the low seven bits, and the high bit (128) marks signed
        // samples.
        Ssiz[c] = (byte)(dataset.BitsStored - 1);
        if (dataset.PixelRepresentation > 0) Ssiz[c] += 128;

        XRsiz[c] = 1;
        YRsiz[c] = 1;
      }
    }

    // Write to stream
    public void Write(J2K j) { j.WriteMarker(MarkerType.SIZ); Exchange(j, J2K.Direction.WRITE); }

    // Read from stream
    public void Read(J2K j) { j2k = j; Exchange(j, J2K.Direction.READ); }

    // Main method for reading / writing
    public void Exchange(J2K j, J2K.Direction d)
    {
      j2k.ExchangeShort(ref Lsiz, d);
      j2k.ExchangeShort(ref Rsiz, d);

      j2k.ExchangeInt(ref Xsiz, d);
      j2k.ExchangeInt(ref Ysiz, d);
      j2k.ExchangeInt(ref XOsiz, d);
      j2k.ExchangeInt(ref YOsiz, d);
      j2k.ExchangeInt(ref XTsiz, d);
      j2k.ExchangeInt(ref YTsiz, d);
      j2k.ExchangeInt(ref XTOsiz, d);
      j2k.ExchangeInt(ref YTOsiz, d);

      j2k.ExchangeShort(ref Csiz, d);

      // Component arrays can only be sized once Csiz has been read, and on write they must already
      // exist from FromDataSet.
      if (d== J2K.Direction.READ)  // Have read csit so read Ssiz and others
      {
        Ssiz = Utils.NewByte(Csiz);
        XRsiz = Utils.NewByte(Csiz);
        YRsiz = Utils.NewByte(Csiz);
      }

      for (int i = 0; i < Csiz; i++)
      {
        j2k.ExchangeByte(ref Ssiz[i], d);
        j2k.ExchangeByte(ref XRsiz[i], d);
        j2k.ExchangeByte(ref YRsiz[i], d);
      }

      // Geometry is checked only on read, before tile counts or per-component bounds divide by
      // XTsiz, YTsiz or the subsampling factors.
      if (d == J2K.Direction.READ) CheckGeometry();
    }

    // Reference grid and tile constraints of the SIZ segment
    private void CheckGeometry()
    {
      if (XTsiz == 0 || YTsiz == 0 || Xsiz <= XOsiz || Ysiz <= YOsiz
        || XTOsiz > XOsiz || YTOsiz > YOsiz
        || (ulong)XTsiz + XTOsiz <= XOsiz || (ulong)YTsiz + YTOsiz <= YOsiz)
        throw new System.IO.InvalidDataException("Invalid JPEG 2000 SIZ image or tile geometry");

      for (int i = 0; i < Csiz; i++)
        if (XRsiz[i] == 0 || YRsiz[i] == 0)
          throw new System.IO.InvalidDataException("Invalid JPEG 2000 SIZ component subsampling");
    }

    // Reference grid dimensions 
    // Image area origin x0 and y0
    public int x0(int c) { return Tile.CeilingDiv(XOsiz, XRsiz[c]); }
    // Image area dimensions x1 and y1
    public int x1(int c) { return Tile.CeilingDiv(Xsiz, XRsiz[c]); }
    // Image area origin x0 and y0
    public int y0(int c) { return Tile.CeilingDiv(YOsiz, YRsiz[c]); }
    // Image area dimensions x1 and y1
    public int y1(int c) { return Tile.CeilingDiv(Ysiz, YRsiz[c]); }
    // Tile component origin cx0 and cy0
    public int cx0(int i) { return Tile.CeilingDiv(XOsiz, XRsiz[i]); }
    public int cy0(int i) { return Tile.CeilingDiv(YOsiz, YRsiz[i]); }
    // Tile component dimensions cx1 and cy1
    public int cx1(int i) { return Tile.CeilingDiv(Xsiz, XRsiz[i]); }
    public int cy1(int i) { return Tile.CeilingDiv(Ysiz, YRsiz[i]); }
    // Bit depth
    public int BitDepth(int i) { return (Ssiz[i] &0x7F)+1; }
    // Signed
    public bool Signed(int i) { return (Ssiz[i] &  0x80) > 0; }

  }
}
