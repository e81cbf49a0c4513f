/*
 * Encodes and decodes a tiled, block-based codestream. On the encoding side, BuildPackets turns
 * each code block's per-pass distortion and length figures into slope-ranked Candidate entries in
 * Entries, SortComponents orders the current band's packet entries, and ProcessTiles runs
 * ForwardTransform level by level. ReadMarkers walks the stream one marker at a time through
 * ReadMarkerCode, storing parsed segments on the current Band2 once one is set and on the decoder
 * otherwise. DecodeImage then renders tiles and reconstructs the requested pixels.
 */
using System;
using WelroVo;
using WelroVo.Internal;

internal partial class CodeBlockDecoder {
  private void BuildPackets() {
    foreach (CodeBlock block in this.CodeBlocks) {
      block.d[0] = false;
      if (block.g == 0)
        continue;

      // Turns the per-pass b values into running totals, so b[k] holds the sum of passes 0..k;
      // e.g. 100, 50 becomes 100, 150.
      for (int pass = 0; pass < block.h - 1; pass++)
        block.b[pass + 1] += block.b[pass];

      for (int pass = 0; pass < block.h; pass++) {
        // Each nonzero o entry grows by 5 but never beyond block.i.Length; zero entries stay zero.
        if (block.o[pass] != 0)
          block.o[pass] = (int)Math.Min((long)(block.o[pass] + 5), block.i.Length);
      }

      int start = 0;
      int baseLength = 0;
      double baseDistortion = 0.0;
      // From the last chosen point, picks the later pass with the steepest distortion-per-length
      // slope. Example: o = [10, 30] and b = [100, 150] give slopes 10 and 5, so pass 0 wins with
      // Passes = 1. From base (10, 100), pass 1 then has slope 50/20 = 2.5 and gives Passes = 2.
      do {
        double bestSlope = 0.0;
        for (int next = start; next < block.h; next++) {
          int lengthDelta = block.o[next] - baseLength;
          double distortionDelta = block.b[next] - baseDistortion;
          double slope = 0.0;
          // A pass adding no length keeps slope 0, so it can never be chosen.
          if (lengthDelta != 0)
            slope = distortionDelta / lengthDelta;

          if (slope > bestSlope) {
            bestSlope = slope;
            start = next;
          }
        }

        if (start < block.h) {
          baseLength = block.o[start];
          baseDistortion = block.b[start];
        }

        // If no slope beat 0, start is unchanged and this step just moves past it, so the loop
        // still ends.
        start++;

        if (bestSlope > 0.0) {
          var candidate = new Candidate();
          candidate.Ratio = bestSlope;
          candidate.Rank = block.o[start - 1];
          candidate.Weight = block.b[start - 1];
          candidate.Node = block;
          candidate.Passes = start;
          this.Entries.Add(candidate);
        }
      } while (start < block.h);
    }
  }

  private void SortComponents() {
    // Entries are sorted only for Alignment.Left, but d() below runs on every entry either way.
    if (Geometry2 == Alignment.Left) {
      var comparer = new PacketComparer(this.Band2.j(), this.Band2.acd);
      comparer.a(this.Band2.ae);
      this.Band2.ae.Sort(comparer);
    }

    foreach (PacketEntry entry in this.Band2.ae)
      entry.d();
  }

  private void ProcessTiles() {
    foreach (BandInfo band in this.Bands2) {
      for (int component = 0; component < this.Geometry.a; component++) {
        bool transformed = band.acc[component].m == 1;
        int levels = GetBlockCount(band, component) + 1;
        // Only components whose acc entry has m == 1 are transformed, running from the highest
        // level down to 0.
        if (!transformed)
          continue;

        for (int level = levels - 1; level >= 0; level--)
          ForwardTransform(component, band, level);
      }
    }
  }

  public void WriteMarker(CodingProfile marker) {
    stream.WriteByte(byte.MaxValue);
    stream.WriteByte((byte)marker);
  }

  public void WriteSegmentMarker(CodingProfile marker) {
    WriteMarker(marker);
    // After the two marker bytes, a 0xFF pad is added whenever the position is odd, so the next
    // write starts at an even offset.
    if ((stream.Position & 1L) > 0L)
      stream.WriteByte(byte.MaxValue);
  }

  public void ReadMarkers(bool headerOnly) {
    bool finished = false;
    while (stream.Position < stream.Length && !finished) {
      CodingProfile marker = ReadMarkerCode();

      // A 0xD8 code read as the stream's last marker is handled as CodingProfile.d when the read
      // behaviour asks for it, which ends the loop.
      if (stream.Length == stream.Position && (int)marker == 0xD8
          && DicomGlobal.DefaultReadBehaviour != null
          && DicomGlobal.DefaultReadBehaviour.TreatD8AsD9ForJ2KEOC)
        marker = CodingProfile.d;

      // Codes above 100 are handled here and skip the switch. Marker c calls Band2.r() with no
      // null check, so a b marker must have set Band2 first.
      if ((int)marker > 100) {
        if (marker == CodingProfile.b) {
          ComponentListener listener = new ComponentListener(this);
          listener.f(this);
          Band2 = Bands2[(int)listener.b];
          Band2.au = listener;
        }
        else if (marker == CodingProfile.c) {
          Band2.r();
          ReadData(null);
        }
        else if (marker == CodingProfile.d) {
          finished = true;
        }
        else {
          SkipMarker(marker);
        }
        continue;
      }

      switch (marker) {
        case CodingProfile.a:
          break;
        case CodingProfile.e:
          Geometry = new CodingStyle();
          Geometry.s(this);
          AllocateBlocks();
          break;
        case CodingProfile.f:
          Component mainComponent = new Component(marker);
          mainComponent.t(this);
          if (Band2 != null)
            Band2.ab = mainComponent;
          else
            Component = mainComponent;
          // For a header-only read, parsing stops once the main Component is stored, before any
          // block allocation.
          if (headerOnly)
            return;
          AllocateComponentBlocks();
          if ((byte)Component.ab() == 0)
            AllocateFloatBlocks();
          break;
        case CodingProfile.g:
          Component tileComponent = new Component(marker);
          tileComponent.t(this);
          if (Band2 != null)
            Band2.aa[(int)tileComponent.d] = tileComponent;
          else
            Components[(int)tileComponent.d] = tileComponent;
          break;
        case CodingProfile.l:
          // The 16-bit length counts its own two bytes, so only length - 2 bytes of body are read.
          ushort length = ReadUInt16();
          ReadBytes(length - 2);
          break;
        case CodingProfile.m:
        case CodingProfile.n:
          SkipMarker(marker);
          break;
        case CodingProfile.i:
          Jpeg2000TileWriter band = new Jpeg2000TileWriter(marker);
          band.c(this);
          if (Band2 != null)
            Band2.aq = band;
          else
            Band = band;
          break;
        case CodingProfile.j:
          Jpeg2000TileWriter band2 = new Jpeg2000TileWriter(marker);
          band2.c(this);
          if (Band2 != null)
            Band2.ap[(int)band2.a] = band2;
          else
            Bands[(int)band2.a] = band2;
          break;
        case CodingProfile.h:
          BlockIndex index = new BlockIndex();
          index.b(this);
          if (Band2 != null)
            Band2.ar = index;
          else
            Lifting = index;
          break;
        case CodingProfile.k:
          MarkerSet markerSet = new MarkerSet();
          markerSet.c(this);
          if (Band2 != null)
            Band2.ao = markerSet;
          else
            Markers = markerSet;
          break;
        default:
          if (marker == CodingProfile.t) {
            Segment segment = new Segment();
            segment.a(this);
          }
          else if (marker == CodingProfile.s) {
            Buffer = new Quantizer();
            Buffer.a(this);
          }
          else {
            SkipMarker(marker);
          }
          break;
      }
    }
  }

  private void SkipMarker(CodingProfile marker) {
    // Codes 48 to 63 return without reading a length, and 0xD8 raises DicomException 732. Any
    // other code has its length-prefixed body consumed.
    if ((int)marker >= 48 && (int)marker <= 63)
      return;

    if ((int)marker == 0xD8)
      throw new DicomException(732, (long)marker);

    ushort length = ReadUInt16();
    ReadBytes(length - 2);
  }

  public CodingProfile ReadMarkerCode() {
    CodingProfile result;
    // The first byte is read and not checked. Then bytes equal to CodingProfile.v are skipped, and
    // running out of stream yields d.
    Restart(true);
    ReadByte();
    while (true) {
      if (stream.Position >= stream.Length)
        return CodingProfile.d;

      result = (CodingProfile)ReadByte();
      if (result != CodingProfile.v)
        return result;
    }
  }

  public bool DecodeImage(bool preview, PixelRequest request) {
    var result = false;

    LogTiming("Before DecodeBlocks");
    RenderTilesParallel(request);
    LogTiming("After DecodeBlocks");

    // With the "NoIDWT" override, DecodeRegion runs in place of ReconstructLevel, and the method
    // returns false.
    if (this.dataSet.Overrides.ContainsKey("NoIDWT"))
      DecodeRegion(request);
    else
      result |= ReconstructLevel(preview, request);

    LogTiming("After IDWT");
    return result;
  }

  internal void LogTiming(string stage) {
    var spanElapsed = DateTime.Now - CreatedAt;
    stage = spanElapsed.ToString() + " : " + stage;
  }
}
