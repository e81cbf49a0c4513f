namespace WelroVo.InternalCodecs.JPEG2000
{
  /// <summary>
  /// Start of Tile decoding header
  /// </summary>
  class SOT_Data
  {
    public long End;
    public ushort Isot;
    public uint P { get { return Isot % j2k.siz.NumXTiles; } }
    public uint Q { get { return Isot / j2k.siz.NumXTiles; } }
    private ushort Lsot = 10;
    private uint Psot;
    public byte TPsot;
    private byte TNsot = 1;
    private readonly J2K j2k;

    public SOT_Data(J2K j) { j2k = j; }

    // Exchange between file & memory
    public void Exchange(J2K j, J2K.Direction d)
    {
      j.ExchangeShort(ref Lsot, d);
      j.ExchangeShort(ref Isot, d);
      j.ExchangeInt(ref Psot, d);
      j.ExchangeByte(ref TPsot, d);
      j.ExchangeByte(ref TNsot, d);

      switch (d)
      {
        case J2K.Direction.READ:
          // P and Q divide by the tile count, so the index must lie inside the tile grid; the
          // product is widened so it cannot wrap.
          if ((ulong)Isot >= (ulong)j2k.siz.NumXTiles * j2k.siz.NumYTiles)
            throw new System.IO.InvalidDataException("Invalid JPEG 2000 tile index");
          // Psot counts from the first byte of the SOT marker, so 12 bytes (marker plus the
          // 10-byte segment) is the smallest real value.
          if (Psot != 0 && Psot < 12)
            throw new System.IO.InvalidDataException("Invalid JPEG 2000 tile-part length");
          if (Psot != 0)
            End = Psot + j2k.Position - 12;
          else
            End = j2k.Length;
          break;
        case J2K.Direction.WRITE:
          break;
      }
    }

    // Method that wraps the file IO operation for writing
    public void Write(J2K j)
    {
      // Location is taken before the marker so WriteTPLength measures Psot from the marker's first
      // byte.
      Location = j2k.Position;
      j.WriteMarker(MarkerType.SOT);
      Exchange(j, J2K.Direction.WRITE);
    }

    // Read from stream
    public void Read(J2K j) { Exchange(j, J2K.Direction.READ); }

    //                          LOCATION  2                 4          5         6            7         8          9         10         11         12
    //                        marker (2)  Lsot              Isot       Psot      TPsot        TNsot     markSOD
    //- Lsot     Length of marker segment (10) in bytes(not including the marker) = 0x000a
    //- Isot     Tile index
    //- Psot     Length, in bytes, from the beginning of the first byte of this SOT marker to the end of the last byte of the tile data.
    //- TPsot    Tile - part index
    //- TNsot    Number of tile - parts of tile.In this version, and with the intention of lower compatibility issues, TNsot shall be set to one.
    //- markSOD  Start of data(SOD) marker segment = 0xff90

    private long Location;

    // Go back to stream and write length
    public void WriteTPLength()
    {
      Psot = (uint)(j2k.Position - Location);
      // Psot sits 6 bytes after the marker start (2 marker, 2 Lsot, 2 Isot); call this only after
      // the tile data is written.
      j2k.WriteIntAt((long)Location + 6, Psot);
    }


  }
}
