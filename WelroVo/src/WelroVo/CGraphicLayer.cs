/*
 * Walks a presentation state's graphic layer sequence one layer per Next call, in ascending
 * GraphicLayerOrder with ties taken in sequence position. Each call also loads that layer's name,
 * colour and grayscale value into the public fields.
 */
using System;
using System.Drawing;

namespace WelroVo
{
    class CGraphicLayer
    {
        /// <summary>
        /// The order value and 1-based sequence position of the layer last returned by Next act as
        /// the cursor for the following call.
        /// </summary>
        private int lastorder;
        private int lastcount;
        private readonly DicomDataSetCollection layers;

        public Color ColourValue;

        public int MonoValue;

        public string Name;

        internal CGraphicLayer (DicomDataSet p)
        {
            lastorder = 0;
            lastcount = 0;
            Name = "";
            MonoValue = 0;
            ColourValue = Color.Black;
            layers = p.Element(Enums.Keyword.GraphicLayerSequence).SequenceCollection();

        }

        /// <summary>
        /// With orders [2,1,2], calls return position 2 (order 1), then position 1, then position
        /// 3, then null.
        /// </summary>
        internal DicomDataSet Next()

        {
            int i;
            DicomDataSet newmin = null;
            int min = 65535;
            int count;
            bool equal;

            if (layers == null) return null;
            i = 0;
            min = 65535;
            newmin = null;
            count = 65535;
            equal = false;

            using var enumerator = layers.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var  m = enumerator.Current;
                i++;
                var newOrder = int.Parse(m.Element (Enums.Keyword.GraphicLayerOrder).Component(1));
                // A candidate needs either a higher order than the last layer's but the lowest
                // seen so far, or the same order at a later position. Once such a tie is taken,
                // equal stops later ties from replacing it.
                if ((newOrder < min && newOrder > lastorder) ||
                    (newOrder == lastorder && i > lastcount && !equal))
                {
                    newmin = m;
                    min = newOrder;
                    count = i;
                    equal = newOrder == lastorder;
                }
            }

            if (newmin == null) return null;

            lastcount = count;
            lastorder = min;

            Name = newmin.Element(Enums.Keyword.GraphicLayer).String;
            ColourValue = newmin.ColourFromDICOM (Enums.Keyword.GraphicLayerRecommendedDisplayCIELabValue,
                Enums.Keyword.GraphicLayerRecommendedDisplayRGBValue,
                Enums.Keyword.GraphicLayerRecommendedDisplayGrayscaleValue, Color.White);

            // The recorded grayscale value is preferred, otherwise a grey level is derived from
            // the colour.
            MonoValue = newmin[Enums.Keyword.GraphicLayerRecommendedDisplayGrayscaleValue].Exists
                ? newmin[Enums.Keyword.GraphicLayerRecommendedDisplayGrayscaleValue].ToUshort()
                : Utils.RGBTOMONOUshort(ColourValue);

            return newmin;
        }
    }
}
