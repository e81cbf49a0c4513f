/*
 * Holds the packet-header state of one band of one tile: its grid of code blocks, its tag trees,
 * and the per-block length and inclusion values used to read or write packet headers. The
 * constructor sizes the grid from the tile, creates one CodeBlock per cell and adds each to the
 * shared J2K code-block list. SetupForWrite turns the blocks' per-layer include flags into
 * inclusion and zero-plane tag trees. Clone copies the state that header reading changes, and
 * Revert undoes layer contributions from a given layer onward.
 */
using System;
using WelroVo.InternalCodecs.JPEG2000;

namespace WelroVo.InternalCodecs.JPEG2000
{
    internal class PacketHeaderBand
    {
        private readonly J2K j2k;
        public int b;
        public int nx;
        public int ny;
        public CodeBlock[,] CodeBlocks;
        public PacketHeader header;
        public int i;
        public int r;
        public int k;
        /// <summary>
        /// Per-block inclusion flags, sized nx by ny; SetupForWrite clears them when the data was
        /// prepared in advance.
        /// </summary>
        public bool[,] Included;
        public TagTree inclusionRead;
        public TagTree inclusionWrite;
        /// <summary>
        /// Per-block code-length bound, set to 3 for each block, the starting value JPEG 2000 uses
        /// for code-block length signalling.
        /// </summary>
        public byte[,] LBound;
        public int Level;
        public int PreviousPasses;
        public Tile tile;
        public TagTree zeroplanesRead;
        public TagTree zeroplanesWrite;

        public PacketHeaderBand(int r1, int i1, int k1, int b1, J2K j, Tile t, PacketHeader h)
        {
            // Level counts down as the resolution rises; for example, with NL returning 5,
            // resolution 0 gives Level 5 and resolution 5 gives Level 0.
            Level = J2K.NL(t, i1) - r1;
            header = h;
            b = b1;
            r = r1;
            i = i1;
            k = k1;
            tile = t;
            nx = t.NumCodeBlocksWide(r, i, k, b);
            ny = t.NumCodeBlocksHigh(r, i, k, b);
            j2k = j;
            // If the band has no code blocks, the trees and arrays stay null. Clone and Revert
            // test for that null.
            if (nx*ny == 0)
            {
                return;
            }
            inclusionRead = TagTree.ReadTree(nx, ny, j);
            zeroplanesRead = TagTree.ReadTree(nx, ny, j);
            LBound = new byte[nx, ny];
            Included = new bool[nx, ny];
            CodeBlocks = new CodeBlock[nx, ny];
            for (var a = 0; a < nx; a++)
            {
                for (var b2 = 0; b2 < ny; b2++)
                {
                    LBound[a, b2] = 3;
                    // Each block is given this band as its owner, along with its grid position (a,
                    // b2) and the layer count from the tile's active COD.
                    CodeBlocks[a, b2] = new CodeBlock(t.ActiveCOD.Layers, r, b, a, b2, this);
                    j.CodeBlocks.Add(CodeBlocks[a, b2]);
                }
            }
        }

        internal PacketHeaderBand Clone()
        {
            // MemberwiseClone shares every reference, so the mutable arrays and read trees are
            // copied below. CodeBlocks and the write trees stay shared with the original.
            var packetHeaderBand = MemberwiseClone() as PacketHeaderBand;
            if (packetHeaderBand != null)
            {
                if (LBound != null)
                {
                    packetHeaderBand.LBound = LBound.Clone() as byte[,];
                }
                if (Included != null)
                {
                    packetHeaderBand.Included = Included.Clone() as bool[,];
                }
                if (inclusionRead != null)
                {
                    packetHeaderBand.inclusionRead = inclusionRead.Clone();
                }
                if (zeroplanesRead != null)
                {
                    packetHeaderBand.zeroplanesRead = zeroplanesRead.Clone();
                }
            }
            return packetHeaderBand;
        }

        internal void Revert(int layer)
        {
            var a = tile.ActiveCOX[i].Layers;
            if (CodeBlocks == null)
            {
                return;
            }
            var code = CodeBlocks;
            var upperBound = code.GetUpperBound(0);
            var secondBound = code.GetUpperBound(1);
            for (var i2 = code.GetLowerBound(0); i2 <= upperBound; i2++)
            {
                for (var i3 = code.GetLowerBound(1); i3 <= secondBound; i3++)
                {
                    var codeBlock = CodeBlocks[i2, i3];
                    // Clears layers from layer up to the component's layer count. Revert(2) with 5
                    // layers resets layers 2, 3 and 4 and keeps 0 and 1.
                    for (var i4 = layer; i4 < a; i4++)
                    {
                        codeBlock.codings[i4] = 0;
                        codeBlock.includes[i4] = false;
                    }
                }
            }
        }

        public void SetupForWrite(bool PrePreparedData)
        {
            var numArray = new int[nx,ny];
            var numArray2 = new int[nx,ny];
            for (var j = 0; j < ny; j++)
            {
                for (var k = 0; k < nx; k++)
                {
                    var codeBlock = CodeBlocks[k, j];
                    // int.MaxValue marks a block that is never included. It stays that way unless
                    // some layer sets includes.
                    numArray[k, j] = int.MaxValue;
                    numArray2[k, j] = int.MaxValue;
                    var activeCOD = tile.ActiveCOD;
                    if (PrePreparedData && codeBlock.InputStreams != null && codeBlock.OutputStream == null)
                    {
                        // Data prepared in advance is written from the block's first input stream,
                        // rewound to its start.
                        codeBlock.OutputStream = codeBlock.InputStreams[0];
                        codeBlock.OutputStream.Position = 0;
                    }
                    for (var l = 0; l < activeCOD.Layers; l++)
                    {
                        if (codeBlock.includes[l])
                        {
                            // Keeps the lowest included layer. A block included in layers 2 and 4
                            // gets inclusion value 2 and zero-plane value ZeroPlanes.
                            if (numArray[k, j] == int.MaxValue)
                            {
                                numArray[k, j] = l;
                            }
                            numArray2[k, j] = codeBlock.ZeroPlanes;
                            header.layers[l].present = true;
                            LBound[k, j] = 3;
                        }
                    }
                }
            }
            // Both trees are built from the filled arrays, so this step must come after the loop.
            inclusionWrite = TagTree.WriteTree(nx, ny, numArray, j2k);
            zeroplanesWrite = TagTree.WriteTree(nx, ny, numArray2, j2k);
            if (!PrePreparedData)
            {
                return;
            }
            if (Included != null)
            {
                // Array.Clear over nx*ny elements resets every flag in the two-dimensional array.
                System.Array.Clear(Included, 0, nx*ny);
            }
        }
    }
}
