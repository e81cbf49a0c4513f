using System;

internal partial class CodeBlockDecoder
{
    internal byte ReadHeaderByte()
    {
        byte value = this.ReadByte();
        this.RewindOneByte();
        return value;
    }

    private void DecodePass(CodingProfile marker)
    {
        if (marker == CodingProfile.Sop)
        {
            // Skips the 4 bytes that follow the SOP code.
            this.ReadUInt16();
            this.ReadUInt16();
            return;
        }

        // Codes 48 to 63 are taken as bare markers with no length field; any other marker carries
        // a 16-bit length that counts itself, so only length - 2 bytes follow.
        if ((int)marker < 48 || (int)marker > 63)
        {
            ushort length = this.ReadUInt16();
            this.ReadBytes(length - 2);
        }
    }

    public void ResetState()
    {
        // Flushes a partly filled byte with its low bits zero; 8 or 0 means no bits are pending.
        if (this.bitIndex != 8 && this.bitIndex != 0)
        {
            this.WriteByte(this.currentByte);
        }

        this.bitIndex = 8;
        this.currentByte = 0;
    }

    public void WriteBitValue(bool bit)
    {
        this.AppendBit(bit ? (byte)1 : (byte)0);
    }

    public void AppendBit(byte bit)
    {
        this.bitIndex--;
        this.currentByte |= (byte)((bit & 1) << this.bitIndex);

        if (this.bitIndex == 0)
        {
            this.WriteByte(this.currentByte);

            // After a 0xFF byte only seven bits go into the next byte, leaving its top bit zero so
            // the pair never reads as a marker.
            if (this.currentByte == 255)
            {
                this.bitIndex = 7;
            }
            else
            {
                this.bitIndex = 8;
            }

            this.currentByte = 0;
        }
    }

    public bool AtEnd()
    {
        return this.StreamPosition() >= this.stream.Length;
    }

    public byte DecodeBit()
    {
        if (this.bitIndex == 0)
        {
            this.currentByte = this.ReadByte();
            this.bitIndex = 8;

            if (this.hasPendingBits)
            {
                this.DecodeBit();
                this.hasPendingBits = false;
            }

            if (this.currentByte == 255)
            {
                byte next = this.ReadHeaderByte();

                // A set high bit after 0xFF means a marker code; a clear high bit means a stuffed
                // byte whose first bit is skipped before its data bits are read.
                if ((next & 128) == 0)
                {
                    // The skip is deferred to the next byte fetch, so the stuffed bit is consumed
                    // by the nested DecodeBit call above.
                    this.hasPendingBits = true;
                }
                else
                {
                    this.ReadByte();
                    this.DecodePass((CodingProfile)next);
                    // Forces a fresh byte fetch, so the marker bytes never yield data bits.
                    this.bitIndex = 0;

                    if (!this.AtEnd())
                    {
                        return this.DecodeBit();
                    }
                }
            }
        }

        this.bitIndex--;

        if ((this.currentByte & 1 << this.bitIndex) != 0)
        {
            return 1;
        }

        return 0;
    }

    public int ReadBits(int nBits)
    {
        // Bits are accumulated in a long and cut to int on return, so only the low 32 bits of a
        // longer read are kept.
        long readData = 0;

        for (int bits = 0; bits < nBits; bits++)
        {
            readData = (readData << 1) + this.DecodeBit();
        }

        return (int)readData;
    }

    public void WriteBits(int value, int nBits)
    {
        // Emits the nBits low bits of value, most significant first; for example value 5 with
        // nBits 3 writes 1, 0, 1.
        uint mask = 1U << (nBits - 1);

        for (int i = 0; i < nBits; i++)
        {
            this.WriteBitValue((value & mask) > 0);
            value <<= 1;
        }
    }

    public void Restart(bool reading)
    {
        if (reading)
        {
            // Consumes a pending stuffed bit so the next read starts on a byte boundary.
            if (this.hasPendingBits)
            {
                this.DecodeBit();
            }

            this.bitIndex = 0;
            this.hasPendingBits = false;
        }
        else
        {
            this.ResetState();
        }
    }

    /// <summary>
    /// Counts bits until the terminator appears; the terminator itself is consumed and not counted.
    /// </summary>
    public int CountRun(byte terminator)
    {
        int count = 0;

        while (this.DecodeBit() != terminator)
        {
            count++;
        }

        return count;
    }

    public void WriteRepeatedBit(int count, byte terminator)
    {
        for (int i = 0; i < count; i++)
        {
            // Writes count copies of the opposite bit, the form CountRun reads back.
            this.AppendBit((byte)(1 - terminator));
        }

        this.AppendBit(terminator);
    }

    private void AllocateBlocks()
    {
        this.Bands = new Jpeg2000TileWriter[(int)this.ComponentCount()];
        this.Components = new Component[(int)this.ComponentCount()];

        uint count = this.Geometry.GetTileColumns() * this.Geometry.GetTileRows();
        this.Bands2 = new BandInfo[(int)count];

        for (int i = 0; i < count; i++)
        {
            this.Bands2[i] = new BandInfo(this, i, this.Geometry);
        }
    }

    public void DecodeAll()
    {
        this.ProcessCodeBlocks();
        this.SetBandFlags(false);
        this.DecodeTile();
    }

    private void DecodeTile()
    {
        this.FinishTile();
        this.Band2.Coder.Begin(this);
        this.WriteMarker(CodingProfile.Sod);
        this.SortComponents();
        this.Band2.Coder.End();
        this.WriteSegmentMarker(CodingProfile.Eoc);
    }

    internal void FinishTile()
    {
        this.WriteMarker(CodingProfile.Soc);
        this.Geometry.WriteHeader(this);
        this.Buffer.WriteHeader(this);
        this.Component.WriteHeader(this);
        this.Band.EncodeTile(this);
    }

    internal void SetBandFlags(bool value)
    {
        foreach (BandInfo band in this.Bands2)
        {
            band.Apply(value);
        }
    }

    internal void ProcessCodeBlocks()
    {
        this.Band2.Reset();
        this.Band2.Apply(ColorMethod.Enumerated);

        for (int component = 0; component < this.Geometry.NumComponents; component++)
        {
            this.EnsureBlockArrays<int>(component, 0, this.GetBlockCount(this.Band2, component), this.Coefficients);
        }

        this.ProcessTiles();
        this.ProcessTilesParallel();

        if (this.HasMarkers)
        {
            this.ParseCodeBlockData();
        }
        else
        {
            this.ReadSegmentHeaders();
        }
    }

    private void ReadSegmentHeaders()
    {
        foreach (CodeBlock block in this.CodeBlocks)
        {
            // A block with zero magnitude has no coded data and is left out of the layer.
            if (block.Magnitude == 0)
            {
                block.Included[0] = false;
                continue;
            }

            block.Included[0] = true;
            // Missing planes are the band's code length minus the bit count of the block's
            // magnitude; with 10 and a magnitude of 40, that is 10 - 5 - 1 = 4.
            block.MissingBitPlanes = this.Band.GetCodeLength(this.Band2, block.Level, 0, block.Orientation) - DicomMediaUtilities.Log2Floor(block.Magnitude) - 1;
            // Three passes per bit plane below the top, plus one cleanup pass for the top plane.
            block.PassCounts[0] = DicomMediaUtilities.Log2Floor(block.Magnitude) * 3 + 1;
            block.SegmentLengths = new int[1][];
            block.SegmentLengths[0] = DicomMediaUtilities.CreateInt32Array(1L);
            block.SegmentLengths[0][0] = (int)block.Data.Length;
            block.Data.Position = 0L;
        }
    }

    internal void ParseCodeBlockData()
    {
        this.BuildPackets();
        this.Entries.Sort();

        int used = 0;

        for (int layer = 0; layer < this.Component.Layers; layer++)
        {
            // The budget grows with each layer: for 100000 image bytes, rate 0.5 and 4 layers,
            // layer 0 may use 12500 bytes and layer 3 up to 50000.
            int budget = (int)(this.ImageByteLength() * (layer + 1) * this.CompressionOptions.Rate / this.Component.Layers);

            foreach (Candidate candidate in this.Entries)
            {
                // Candidates already assigned to a layer are skipped.
                if (candidate.Index != -1)
                {
                    continue;
                }

                CodeBlock block = candidate.Node;
                int previous = 0;

                if (block.Included[layer])
                {
                    // Five bytes per included segment are counted as overhead on top of its data
                    // length.
                    previous = block.SegmentLengths[layer][0] + 5;
                }

                int offset = block.GetLength(layer);

                // Entries are taken in sorted order, so the first candidate over budget ends this
                // layer.
                if (used + candidate.Rank + 5 - previous - offset > budget)
                {
                    break;
                }

                int length = (int)Math.Min((long)candidate.Rank, block.Data.Length) - offset;
                block.Data.Position = (long)(length + offset - 1);

                // A segment must not end on 0xFF, so that byte is left out of this layer.
                if (block.Data.ReadByte() == 255)
                {
                    length--;
                }

                if (length > 0)
                {
                    used += candidate.Rank + 5 - previous - offset;
                    block.PassCounts[layer] = candidate.Passes - block.GetPassCount(layer);
                    block.Included[layer] = true;

                    if (block.SegmentLengths == null)
                    {
                        block.SegmentLengths = new int[(int)this.Component.Layers][];
                    }

                    // Missing bit planes are set only when the block first enters a layer.
                    if (offset == 0)
                    {
                        block.MissingBitPlanes = this.Band.GetCodeLength(this.Band2, block.Level, block.Precinct.ComponentIndex, block.Orientation) - DicomMediaUtilities.Log2Floor(block.Magnitude) - 1;
                    }

                    block.SegmentLengths[layer] = DicomMediaUtilities.CreateInt32Array(1L);
                    block.SegmentLengths[layer][0] = length;
                    candidate.Index = layer;
                    block.Precinct.Owner.LayerInfo[layer].Length = candidate.Rank;
                    block.Precinct.Owner.LayerInfo[layer].Weight = candidate.Weight;
                }

                block.Data.Position = 0L;
            }
        }
    }
}
