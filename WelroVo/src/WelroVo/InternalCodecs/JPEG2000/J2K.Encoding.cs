/*
 * Encodes the current tile into a JPEG 2000 codestream. WriteImage runs three stages in this
 * order: ProcessAndCompress transforms and entropy-codes the code blocks, then decides which bytes
 * of each block go into which quality layer. SetupTagTrees builds the tiles' tag trees from those
 * decisions. WriteOutCodeStream emits the headers, the packets and the end marker. The per-block
 * fields includes, codings, Lengths, ZeroPlanes and the OutputStream position are filled in by the
 * layer stage and later consumed when the packets are written.
 */
using System;

namespace WelroVo.InternalCodecs.JPEG2000
{
    internal partial class J2K
    {
        public void WriteImage()
        {
            ProcessAndCompress();
            SetupTagTrees(false);
            WriteOutCodeStream();
        }

        private void WriteOutCodeStream()
        {
            WriteMainHeader();
            // The tile-part header goes out before the packets, and its length is filled in by
            // WriteTPLength only after WritePackets, once the tile-part's size is known.
            CurrentTile.sot.Write(this);
            WriteMarker(MarkerType.SOD);
            WritePackets();
            CurrentTile.sot.WriteTPLength();
            // The end-of-codestream marker is padded so that the stream ends at an even position.
            WritePaddedMarker(MarkerType.EOC);
        }

        internal void WriteMainHeader()
        {
            // The main header markers are written in a fixed order: SOC, SIZ, COM, COD, QCD.
            WriteMarker(MarkerType.SOC);
            siz.Write(this);
            com.Write(this);
            cod.Write(this);
            qcd.Write(this);
        }

        internal void SetupTagTrees(bool PrePreparedData)
        {
            foreach (Tile t in Tiles)
                t.SetupTagTrees(PrePreparedData);
        }

        internal void ProcessAndCompress()
        {
            CurrentTile.SetupCache();
            CurrentTile.SetupPacketHeaders(Direction.WRITE);
            // Every component has its levels confirmed, from level 0 up to its decomposition count
            // NL, before the forward transform runs.
            for (int c = 0; c < siz.Csiz; c++)
                this.ConfirmLevels(c, 0, NL(CurrentTile, c), IntValues);
            FDWTAll(); //Transform..
            EncodeBlocks();
            // CalculateRates picks between a layered rate-distortion allocation and a single
            // full-length layer.
            if (CalculateRates) //lossy/lossless
                RateOptimize();
            else
                Lossless();
        }

        private void Lossless()
        {
            foreach (CodeBlock b in CodeBlocks)
            {
                // A block whose max is 0 has no significant bit-planes, so it is left out of layer
                // 0 entirely.
                if (b.max != 0)
                {
                    b.includes[0] = true;
                    // The missing most-significant planes are counted from the magnitude. For
                    // example, with M = 10 and max = 32, Log2 gives 5, so ZeroPlanes = 4 and
                    // codings = 16: one cleanup pass for the top plane plus three passes for each
                    // of the 5 planes below it.
                    b.ZeroPlanes = qcd.M(CurrentTile, b.r, 0, b.band) - Utils.Log2(b.max) - 1;
                    b.codings[0] = Utils.Log2(b.max) * 3 + 1;
                    b.Lengths = new int[1][];
                    b.Lengths[0] = Utils.NewInt(1);
                    b.Lengths[0][0] = (int) b.OutputStream.Length;
                    // The position is rewound so that packet writing reads the block's bytes from
                    // the start.
                    b.OutputStream.Position = 0;
                }
                else
                    b.includes[0] = false;
            }
        }

        internal void RateOptimize()
        {
            CalculateTerminationPoints();
            TerminationPoints.Sort();

            int pointer = 0;
            for (int l = 0; l < cod.Layers; l++)
            {
                // Each layer's budget is cumulative. For example, with TotalSize 100000, Rate 0.5
                // and 4 layers, layer 0 gets 12500 bytes and layer 1 gets 25000.
                int bytesForThisLayer = (int) (TotalSize*(l + 1)*Options.Rate/cod.Layers);
                foreach (TerminationPoint p in TerminationPoints)
                {
                    // Points already assigned to an earlier layer are skipped.
                    if (p.layer != -1)
                        continue;

                    CodeBlock c = p.block;
                    int previousLength = 0;
                    if (c.includes[l])
                        previousLength = c.Lengths[l][0] + 5;
                    int lengthSoFar = c.LengthSoFar(l);
                    // The running total in pointer counts p.R plus 5 bytes of overhead, less what
                    // this block already contributed. The first point that does not fit ends this
                    // layer.
                    if (pointer + p.R + 5 - previousLength - lengthSoFar > bytesForThisLayer)
                        break;

                    int nextLength = (int) Math.Min(p.R, c.OutputStream.Length) - lengthSoFar;
                    c.OutputStream.Position = nextLength + lengthSoFar - 1;
                    // If the cut would end on a 0xFF byte, that byte is dropped, because a
                    // codeword segment must not end with 0xFF.
                    if (c.OutputStream.ReadByte() == 0xFF)
                    {
                        nextLength--;
                    }

                    if (nextLength > 0)
                    {
                        pointer = pointer + p.R + 5 - previousLength - lengthSoFar;
                        // codings only counts the passes added beyond those already sent in
                        // earlier layers.
                        c.codings[l] = p.passes - c.PassesSoFar(l);
                        c.includes[l] = true;
                        if (c.Lengths == null)
                            c.Lengths = new int[cod.Layers][];
                        if (lengthSoFar == 0)
                            c.ZeroPlanes = qcd.M(CurrentTile, c.r, c.PcktBand.i, c.band) - Utils.Log2(c.max) - 1;

                        c.Lengths[l] = Utils.NewInt(1);
                        c.Lengths[l][0] = nextLength;
                        p.layer = l;
                        c.PcktBand.header.layers[l].TotalR = p.R;
                        c.PcktBand.header.layers[l].TotalD = p.D;
                    }

                    // The position is rewound after the ReadByte probe.
                    c.OutputStream.Position = 0;
                }
            }
        }

        private void CalculateTerminationPoints()
        {
            foreach (CodeBlock codeblock in CodeBlocks)
            {
                codeblock.includes[0] = false;
                if (codeblock.max == 0)
                    continue;

                for (int pass2 = 0; pass2 < codeblock.maxpasses - 1; ++pass2)
                {
                    // DbyPass is made cumulative here, so each entry holds the total distortion
                    // reduction up to that pass.
                    codeblock.DbyPass[pass2 + 1] += codeblock.DbyPass[pass2];
                }

                // rbp refers to the same array as RatesByPass, so this loop rewrites the rates in
                // place. Each nonzero rate gets 5 bytes added and is capped at the stream length.
                int[] rbp = codeblock.RatesByPass;
                for (int i = 0; i < codeblock.maxpasses; i++)
                {
                    if (codeblock.RatesByPass[i] != 0)
                        rbp[i] = (int) Math.Min(codeblock.RatesByPass[i] + 5, codeblock.OutputStream.Length);
                    else
                        rbp[i] = 0;
                }

                int currentPass = 0;
                int previousRate = 0;
                double previousDistortion = 0;
                do
                {
                    /* Distortion First Derivative */
                    double bestDR = 0;
                    // This loop picks the pass with the steepest distortion-per-byte slope from
                    // the last chosen point. For example, with rates 10 and 20 and cumulative
                    // distortions 100 and 150, the slopes are 10 and 7.5, so pass 0 wins.
                    for (int j = currentPass; j < codeblock.maxpasses; j++)
                    {
                        int deltar = codeblock.RatesByPass[j] - previousRate;
                        double deltad = codeblock.DbyPass[j] - previousDistortion;
                        double DR = 0;
                        if (deltar != 0)
                            DR = deltad/deltar;
                        if (DR > bestDR)
                        {
                            bestDR = DR;
                            currentPass = j;
                        }
                    }

                    if (currentPass < codeblock.maxpasses)
                    {
                        previousRate = codeblock.RatesByPass[currentPass];
                        previousDistortion = codeblock.DbyPass[currentPass];
                    }
                    currentPass++;

                    // When no pass has a positive slope, currentPass simply advances by one and no
                    // termination point is added.
                    if (bestDR > 0)
                    {
                        TerminationPoint tp = new TerminationPoint();
                        tp.DR = bestDR;
                        tp.R = codeblock.RatesByPass[currentPass - 1];
                        tp.D = codeblock.DbyPass[currentPass - 1];
                        tp.block = codeblock;
                        tp.passes = currentPass;
                        this.TerminationPoints.Add(tp);
                    }
                } while (currentPass < codeblock.maxpasses);
            }
        }

        private void WritePackets()
        {
            // Packets are put in the progression order the COD announces (the reader sorts them
            // the same way); the list holds them component by component.
            if (type != StreamType.JPP)
            {
                //Sort out the progression order
                ProgressionSorter referee = new ProgressionSorter(CurrentTile.Progression, CurrentTile.ActivePOC);
                // Prepare has to run on the list before Sort uses the comparer. JPP streams keep
                // the list in its existing order.
                referee.Prepare(CurrentTile.HeaderLayerList);
                CurrentTile.HeaderLayerList.Sort(referee);
            }
            //...and go
            foreach (PacketHeaderLayer headerpkg in CurrentTile.HeaderLayerList)
            {
                headerpkg.WritePacket();
            }
        }

        private void FDWTAll()
        {
            Tile c;
            for (int i = 0; i < Tiles.Length; i++) //Loop all tiles
            {
                c = Tiles[i];
                for (int component = 0; component < siz.Csiz; component++) //Loop all it's components
                {
                    // Only components with WaveletTransform 1 are transformed, working from the
                    // deepest level NL down to 0.
                    if (c.ActiveCOX[component].WaveletTransform == 1) //5-3 transform
                    {
                        //Forward transform in place
                        for (int r = NL(c, component); r >= 0; r--)
                        {
                            ReversibleFDWT_New(component, c, r);
                        }
                    }
                }
            }
        }

        public void WriteMarker(MarkerType m)
        {
            // Each marker is written as 0xFF followed by its code byte.
            stream.WriteByte(0xFF);
            stream.WriteByte((byte) m);
        }

        public void WritePaddedMarker(MarkerType m)
        {
            WriteMarker(m);
            // When the position is odd, a single 0xFF byte is added to make the stream length
            // even.
            if ((stream.Position & 1) > 0)
                stream.WriteByte(0xFF);
        }
    }
}
