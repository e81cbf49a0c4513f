/*
 * Describes one packet of a tile. The constructor allocates its bands and quality layers and
 * registers each one in the tile's BandList and HeaderLayerList. It also records the packet's
 * corners and a box scaled against the image size. Clone gives a copy whose band objects are
 * independent but whose layer objects are shared.
 */
using System;
using System.Drawing;

namespace WelroVo.InternalCodecs.JPEG2000
{
    internal class PacketHeader
    {
        internal PacketHeaderBand[] bands;
        internal RectangleF ImageArea;
        internal int Index;
        internal J2K j2k;
        internal PacketHeaderLayer[] layers;
        internal int maxband;
        internal int minband;
        internal long Position;
        internal int r, i, k;
        internal Tile tile;
        readonly int bem, ben;

        public PacketHeader(int r1, int i1, int k1, J2K j, Tile t)
        {
            j2k = j;
            r = r1;
            i = i1;
            k = k1;
            tile = t;

            // When r is 0, only band 0 is built. Otherwise bands 1 to 3 are built, so bands[0]
            // stays null and Clone skips null slots.
            minband = r != 0 ? 1 : 0;
            maxband = r == 0 ? 0 : 3;

            bands = new PacketHeaderBand[maxband + 1];
            layers = new PacketHeaderLayer[t.ActiveCOD.Layers];

            // Px0 and Py0 are read once and cached here, while X1 and Y1 ask the tile again on
            // every read.
            bem = tile.Px0(r, i, k);
            ben = tile.Py0(r, i, k);

            for (var b = minband; b <= maxband; b++)
            {
                bands[b] = new PacketHeaderBand(r1, i1, k1, b, j, t, this);
                t.BandList.Add(bands[b]);
            }

            for (var c = 0; c < t.ActiveCOD.Layers; c++)
            {
                var l = new PacketHeaderLayer(this, c);
                t.HeaderLayerList.Add(l);
                layers[c] = l;
            }

            // Each corner is divided by j2k.siz.Xsiz or Ysiz. For example, an X0 of 64 with an
            // Xsiz of 256 gives 0.25.
            ImageArea = RectangleF.FromLTRB(X0 / (float)j2k.siz.Xsiz, Y0 / (float)j2k.siz.Ysiz,
                                              X1 / (float)j2k.siz.Xsiz, Y1 / (float)j2k.siz.Ysiz);
        }

        public int X0
        {
            get
            {
                return bem;
            }
        }

        public int Y0
        {
            get
            {
                return ben;
            }
        }

        public int X1
        {
            get
            {
                return tile.Px1(r, i, k);
            }
        }

        public int Y1
        {
            get
            {
                return tile.Py1(r, i, k);
            }
        }

        internal PacketHeader Clone()
        {
            PacketHeader ph = (PacketHeader)MemberwiseClone();
            // Only the array is copied, so both headers point to the same layer objects.
            ph.layers = (PacketHeaderLayer[])layers.Clone();
            ph.bands = new PacketHeaderBand[bands.Length];
            for (int i = 0; i < bands.Length; i++)
            {
                if (bands[i] == null) continue;
                ph.bands[i] = bands[i].Clone();
            }
            return ph;
        }

        public override string ToString()
        {
            return "r=" + r + " i=" + i + " k=" + k;
        }
    }
}
