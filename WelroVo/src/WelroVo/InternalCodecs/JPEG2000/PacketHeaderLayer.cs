/*
 * Decodes or encodes one quality layer's packet for a single resolution and component, taken from
 * the PacketHeader it belongs to. The header part is bit-packed and shared with J2K's bit reader
 * and writer: a presence bit, then, per code block of every band from minband to maxband,
 * inclusion, zero bit planes, coding passes, length-bit increment and segment lengths. The body
 * bytes follow. Band state such as the Included flags, the LBound values and the tag trees carries
 * across layers, so packets must be processed in layer order. Reading and writing visit code
 * blocks in the same band, row and column order.
 */
#region Using

using System;
using System.IO;

#endregion

namespace WelroVo.InternalCodecs.JPEG2000
{
    /// <summary>
    /// One layer of a packet; l is the layer index used to select per-layer slots in each code
    /// block.
    /// </summary>
    internal class PacketHeaderLayer
    {
        public PacketHeader header;
        public int l;
        public int ProgressionIndex = int.MaxValue;

        internal int PrecedingEmptyLayers;
        /// <summary>
        /// Set on the first ReadPacket call, so later calls return true without consuming any more
        /// input.
        /// </summary>
        private bool Read;
        internal double TotalD;
        internal int TotalR;
        /// <summary>
        /// Filled from the first header bit by ReadPacket; WritePacket emits it as given, so it
        /// must be set before writing.
        /// </summary>
        internal bool present;
        internal int r;
        internal int i;
        internal int X;
        internal int Y;

        public PacketHeaderLayer(PacketHeader h, int l1)
        {
            header = h;
            l = l1;
            // Resolution, component and origin are copied from the header once, at construction.
            r = header.r;
            i = header.i;
            X = header.X0;
            Y = header.Y0;
        }

        public bool ReadPacket()
        {
            Tile tile;
            J2K j2k;
            byte[] buffer;
            int totalLength = 0; // in bytes
            int bandindex;
            PacketHeaderBand band;
            CodeBlock codeBlock;
            int pass;
            int lastPass;
            int segments;
            int passes;
            int logblocks;
            int bandx;
            int bandy;
            uint z;
            int length;
            int stream;
            int streamCount;
            int segment;
            int n;

            if (Read)
            {
                return true;
            }

            // The flag is set before any reading, so a packet that fails later is still never read
            // again.
            Read = true;
            tile = header.tile;
            j2k = header.j2k;
            buffer = tile.buffer;
            // read stream
            j2k.JumpToNextByte(true);
            // read B
            present = j2k.GetBit() == 1;
            // Sums every segment length declared in the header so the body can be checked to fit
            // before any of it is read.
            totalLength = 0;

            // An empty packet carries no further header bits and no body.
            if (!present)
            {
                return true;
            }

            // read packet header
            bandindex = header.minband;
            while (bandindex <= header.maxband)
            {
                band = header.bands[bandindex];
                bandy = 0;
                while (bandy < band.ny)
                {
                    bandx = 0;
                    while (bandx < band.nx)
                    {
                        codeBlock = band.CodeBlocks[bandx, bandy];
                        // Zero-size code blocks consume no header bits and are never included. The
                        // writer skips them the same way.
                        if (codeBlock.ImageArea.Height == 0 || codeBlock.ImageArea.Width == 0)
                        {
                            codeBlock.includes[l] = false;
                        }
                        else if (!band.Included[bandx, bandy]) // first packet, read tag tree
                        {
                            // Before a block's first inclusion, the tag tree decides: it is
                            // included in layer l if its tree value is not greater than l.
                            codeBlock.includes[l] = !band.inclusionRead.IsGreaterThan(bandx, bandy, l);
                        }
                        else // code block has already been included
                        {
                            // Once a block has been included, each later layer spends a single bit
                            // on inclusion.
                            codeBlock.includes[l] = j2k.GetBit() == 1;
                        }

                        if (codeBlock.includes[l])
                        {
                            if (!band.Included[bandx, bandy]) // first time code block is included
                            {
                                // Zero bit planes are decoded only at a block's first inclusion.
                                codeBlock.ZeroPlanes = band.zeroplanesRead.Value(bandx, bandy);
                            }

                            // Passes already decoded before this layer; the new passes start here.
                            pass = codeBlock.TotalPasses;

                            // read number of passes included
                            codeBlock.codings[l] = j2k.GetCodingPasses();

                            // The coding style's ByteBlocks result plus one gives how many
                            // codeword segments this layer's new passes span, and one length is
                            // read per segment.
                            segments = tile.ActiveCOX[i].ByteBlocks(pass, codeBlock.codings[l] - 1) + 1;

                            codeBlock.Lengths[l] = Utils.NewInt(segments);
                            band.Included[bandx, bandy] = true;

                            // read how many bits to increment
                            var z1 = band.LBound[bandx, bandy] + (byte)j2k.CountBits(0);
                            // LBound only grows; the increment read above is added and the sum is
                            // stored as a byte.
                            band.LBound[bandx, bandy] = (byte)z1;
                            lastPass = pass + codeBlock.codings[l];

                            // read new codeword byte block lengths
                            z = 0;
                            while (z < segments)
                            {
                                // Each segment's length field is LBound plus Utils.Log2 of the
                                // passes it holds. For example, if Log2 gives 2 and LBound is 3,
                                // the length is a 5-bit number.
                                passes = tile.ActiveCOX[i].Passes(pass, lastPass);
                                logblocks = band.LBound[bandx, bandy] + Utils.Log2(passes);
                                codeBlock.Lengths[l][(int)z] = j2k.GetNumber(logblocks);
                                totalLength += codeBlock.Lengths[l][(int)z];
                                pass += passes;
                                z++;
                            }

                            // A layer terminates the codeword if its last pass is a terminating
                            // pass in the coding style, or if l is the final layer slot.
                            codeBlock.Terminates[l] = tile.ActiveCOX[i].Terminates(pass - 1) || l == codeBlock.Terminates.Length - 1;
                        }
                        bandx++;
                    }
                    bandy++;
                }
                bandindex++;
            }

            // When the coding style asks for EPH markers, the header must end with one; anything
            // else throws.
            if (tile.ActiveCOD.UseEPH && j2k.ReadMarker() != MarkerType.EPH)
            {
                throw new DicomException(526);
            }

            // Returning false here leaves the header bits consumed and Read set, so this layer's
            // inclusion data stays but no body is read.
            if (j2k.EOF)
            {
                return false;
            }

            if (j2k.Length < j2k.Position + totalLength)
            {
                return false;
            }

            // read packet body
            bandindex = header.minband;
            while (bandindex <= header.maxband)
            {
                band = header.bands[bandindex];
                bandy = 0;
                while (bandy < band.ny)
                {
                    bandx = 0;
                    while (bandx < band.nx)
                    {
                        codeBlock = band.CodeBlocks[bandx, bandy];
                        if (codeBlock.includes[l])
                        {
                            // Index of the stream that this layer's first new pass falls into,
                            // derived from the passes decoded so far.
                            stream = tile.NumberOfStreams(i, codeBlock.PassesSoFar(l) + 1) - 1;

                            if (codeBlock.InputStreams == null)
                            {
                                // Streams are created lazily on a block's first contribution,
                                // sized from its total pass count (M minus zero planes) times 3
                                // minus 2, and clamped at zero. For example, M 8 with 2 zero
                                // planes gives 16 passes.
                                streamCount = Math.Max(0, tile.NumberOfStreams(i, (tile.ActiveQCX[i].M(tile, r, i, bandindex) - codeBlock.ZeroPlanes) * 3 - 2));
                                codeBlock.InputStreams = new MemoryStream[streamCount];
                                n = 0;
                                while (n < streamCount)
                                {
                                    codeBlock.InputStreams[n] = new MemoryStream();
                                    n++;
                                }
                            }

                            segment = 0;
                            while (segment < codeBlock.Lengths[l].Length)
                            {
                                length = codeBlock.Lengths[l][segment];
                                // On a negative length, a body overrun or a stream index out of
                                // range, only this block's layer entry is reset before returning
                                // false. Blocks handled earlier keep the bytes already appended.
                                if (length < 0 || j2k.Position > j2k.Length - length || stream < 0 || stream >= codeBlock.InputStreams.Length)
                                {
                                    codeBlock.includes[l] = false;
                                    codeBlock.Lengths[l][segment] = 0;
                                    codeBlock.codings[l] = 0;
                                    return false;
                                }

                                // The tile's scratch buffer only grows; it is stored back at the
                                // end so later packets can reuse it.
                                if (buffer.Length < length)
                                {
                                    buffer = new byte[length];
                                }

                                j2k.ReadBytesIntoBuffer(buffer, length);
                                // Appends at the end because one stream can receive bytes across
                                // several layers.
                                codeBlock.InputStreams[stream].Position = codeBlock.InputStreams[stream].Length;
                                codeBlock.InputStreams[stream].Write(buffer, 0, length);

                                // Moves to the next stream between segments, and after the last
                                // segment only when this layer terminates the codeword.
                                if (segment < codeBlock.Lengths[l].Length - 1 || codeBlock.Terminates[l])
                                {
                                    stream++;
                                }
                                segment++;
                            }
                        }
                        bandx++;
                    }
                    bandy++;
                }
                bandindex++;
            }

            tile.buffer = buffer;
            return true;
        }

        /// <summary>
        /// Mirrors the read path, but each included block writes a single length, Lengths[l][0], so
        /// one segment per layer. The caller must set present, includes, codings and Lengths
        /// beforehand.
        /// </summary>
        public void WritePacket()
        {
            var bandindex = header.minband;
            PacketHeaderBand band;
            J2K j2k;
            int bandx;
            int bandy;
            CodeBlock codeblock;
            byte logblocks;
            int lenx;
            int length;
            byte[] data;

            j2k = header.j2k;
            // write stream
            j2k.JumpToNextByte(false);
            j2k.PutBit(present);

            if (!present)
            {
                return;
            }

            // write packet header
            while (bandindex <= header.maxband)
            {
                band = header.bands[bandindex];
                bandy = 0;
                while (bandy < band.ny)
                {
                    bandx = 0;
                    while (bandx < band.nx)
                    {
                        codeblock = band.CodeBlocks[bandx, bandy];
                        if (codeblock.ImageArea.Height != 0 && codeblock.ImageArea.Width != 0)
                        {
                            if (band.Included[bandx, bandy])
                            {
                                j2k.PutBit(codeblock.includes[l]);
                            }
                            else
                            {
                                // Blocks not yet included code their inclusion through the tag
                                // tree for layer l; included ones use one bit.
                                band.inclusionWrite.WriteIsGreaterThan(bandx, bandy, l);
                            }

                            if (codeblock.includes[l])
                            {
                                if (!band.Included[bandx, bandy])
                                {
                                    // write number of zero bit planes
                                    band.zeroplanesWrite.WriteIsGreaterThan(bandx, bandy, int.MaxValue);
                                }

                                j2k.PutCodingPasses(codeblock.codings[l]);
                                // lenx is the LBound needed to hold the length. For example, if
                                // Utils.Log2 gives 6 for length 100 and 0 for one pass, lenx is 7;
                                // with LBound 3 the increment is 4 and LBound becomes 7.
                                lenx = Utils.Log2(codeblock.Lengths[l][0]) + 1 - Utils.Log2(codeblock.codings[l]);
                                // Clamped at zero because LBound may only grow, matching the
                                // reader, which only adds to it.
                                logblocks = (byte)Math.Max(0, lenx - band.LBound[bandx, bandy]);
                                var z = band.LBound[bandx, bandy] + logblocks;
                                band.LBound[bandx, bandy] = (byte) z;

                                // Emits the LBound increment that ReadPacket reads with
                                // CountBits(0).
                                j2k.PutCount(logblocks, 0);

                                // write codeword byte lengths
                                j2k.PutNumber(codeblock.Lengths[l][0], band.LBound[bandx, bandy] + Utils.Log2(codeblock.codings[l]));
                                // Marked after the header data is written, so later layers send a
                                // single inclusion bit for this block.
                                band.Included[bandx, bandy] = true;
                            }
                        }
                        bandx++;
                    }
                    bandy++;
                }
                bandindex++;
            }

            // Ends the bit-packed header so the body bytes start on a byte boundary.
            j2k.Flush();

            // write packet body
            bandindex = header.minband;
            while (bandindex <= header.maxband)
            {
                band = header.bands[bandindex];
                bandy = 0;
                while (bandy < band.ny)
                {
                    bandx = 0;
                    while (bandx < band.nx)
                    {
                        codeblock = band.CodeBlocks[bandx, bandy];
                        if (codeblock.includes[l])
                        {
                            length = codeblock.Lengths[l][0];
                            data = new byte[length];
                            // OutputStream is read from its current position, so each layer takes
                            // the next bytes in the order the layers are written.
                            codeblock.OutputStream.Read(data, 0, length);
                            j2k.WriteBytes(data, length);
                        }
                        bandx++;
                    }
                    bandy++;
                }
                bandindex++;
            }
        }
    }
}
