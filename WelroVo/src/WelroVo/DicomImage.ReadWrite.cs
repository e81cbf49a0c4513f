/*
 * Adds to the image class Write overloads that pass straight through to the shared DataSet. It
 * also adds helpers that read stretch mode and zoom from a presentation state's displayed-area
 * item, label splitting for orientation strings, pixel spacing, and a printer-image pipeline. The
 * printer path normalises the requested area and builds a transform with CoreMatrix. It then
 * renders one frame into a new byte buffer and wraps that buffer in a fresh data set and
 * DicomImage, whose window covers the full range of the chosen bit depth.
 */
using System;
using System.IO;
using System.Drawing;
using WelroVo.IO;
using WelroVo;
using WelroVo.Enums;
using System.Drawing.Drawing2D;
using System.Collections.Generic;

namespace WelroVo
{
    internal partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Every Write overload only forwards its arguments to the matching DataSet.Write, so
        /// transfer syntax, quality and Part 10 handling are all decided there.
        /// </summary>
        public void Write(string FileName)
        {
			DataSet.Write(FileName);
        }

        public void Write(Stream Stream, string TransferSyntax, object Quality)
        {
			DataSet.Write(Stream, TransferSyntax, Quality);
        }

        public void Write(Stream Stream, bool isPart10)
        {
			DataSet.Write(Stream, isPart10);
        }

        public void Write(Stream Stream, string TransferSyntax)
        {
			DataSet.Write(Stream, TransferSyntax);
        }

        public void Write(Stream Stream)
        {
			DataSet.Write(Stream);
        }

        public void Write(out byte[] Array, string TransferSyntax, object Quality)
        {
			DataSet.Write(out Array, TransferSyntax, Quality);
        }

        public void Write(out byte[] Array, bool isPart10)
        {
			DataSet.Write(out Array, isPart10);
        }

        public void Write(out byte[] Array, string TransferSyntax)
        {
			DataSet.Write(out Array, TransferSyntax);
        }

        public void Write(out byte[] Array)
        {
			DataSet.Write(out Array);
        }

        //Determine the display mode of the object based on the PS
        private StretchModes PsDisplayMode(DicomDataSet ps)
        {
            // Falls back to the image's own StretchMode when there is no presentation state or the
            // display-area feature is off. Otherwise a presentation size mode of SCALE TO FIT
            // gives a centred stretch, and any other mode gives no stretch.
            if (ps == null)
                return StretchMode;
            if (!UsePSFeature(PresentationStateFeatures.DisplayArea))
                return StretchMode;

            if (MatchingItem(ps[Keyword.DisplayedAreaSelectionSequence], true)[Keyword.PresentationSizeMode].ToString() == "SCALE TO FIT")
                return StretchModes.StretchCentred;
            return StretchModes.NoStretch;
        }

        private float PSZoom(DicomDataSet ps)
        {
            DicomDataSet d;
            DicomAttribute a;

            // Each missing piece returns the current Zoom unchanged: no state, feature off, no
            // matching item, or a ratio attribute without a value. The state's magnification ratio
            // is used only when all of them are present.
            if (ps == null)
                return Zoom;
            if (!UsePSFeature(PresentationStateFeatures.DisplayArea))
                return Zoom;

            d = MatchingItem(ps[Keyword.DisplayedAreaSelectionSequence], true);
            if (d == null)
                return Zoom;

            a = d[Keyword.PresentationPixelMagnificationRatio];
            if (!a.ExistsWithValue)
                return Zoom;

            return a.ToFloat();
        }

        internal static bool ThumbnailCallback
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// For QUADRUPED anatomy the string is consumed by matching prefixes from
        /// QuadrupedDICOMStrings. For any other orientation type, each character becomes its own
        /// label.
        /// </summary>
        internal List<string> SplitComponents(string val)
        {
            List<string> objs = new List<string>();

            if (DataSet[Keyword.AnatomicalOrientationType].ExistsWithValue && DataSet[Keyword.AnatomicalOrientationType].String == "QUADRUPED")
            {
                bool flag = true;
                // Stops when the string is used up or when a full pass over the list matches
                // nothing, so any unmatched remainder is dropped.
                while (val != "" & flag)
                {
                    flag = false;
                    foreach (string str in QuadrupedDICOMStrings)
                    {
                        if (val.StartsWith(str))
                        {
                            // A one-character match is stored doubled, so a hypothetical "A"
                            // becomes "AA".
                            string str2 = str.Length == 1 ? str + str : str;
                            objs.Add(str2);
                            // The foreach keeps going with the shortened value, so later list
                            // entries can match the next prefix in the same pass.
                            val = val.Substring(str.Length, val.Length - str.Length);
                            flag = true;
                        }
                    }
                }
            }
            else
            {
                foreach (char chr in val)
                    objs.Add(new string(chr, 1));
            }

            return objs;
        }

        public SizeF Spacing()
        {
            // Passes an empty rectangle as the area. Both overloads discard the unit string
            // returned by PixelSpacing.
            return Spacing(new Rectangle());
        }

        public SizeF Spacing(Rectangle Area)
        {
            float x, y;
            string str;

            DataSet.PixelSpacing(out x, out y, out str, Area, Frame);

            return new SizeF(x, y);
        }

        internal int Bytes
        {
            get
            {
                return DataSet.Bytes;
            }
        }

        internal int PixelRepresentation
        {
            get
            {
                return DataSet.PixelRepresentation;
            }
        }

        public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, float Zoom, Rectangle Area, bool SquarePixels)
        {
            return PrinterImage(Bits, Planes, ShowAnnotations, Zoom, Area, SquarePixels, -1);
        }

        public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, float Zoom, Rectangle Area, bool SquarePixels, int Frame)
        {
            return PrinterImage(Bits, Planes, ShowAnnotations, Zoom, Area, SquarePixels, Frame, 1);
        }
        public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, float Zoom, Rectangle Area, bool SquarePixels, int Frame, int PlanarConfig)
        {
            // Showing annotations forces square pixels.
            SquarePixels |= ShowAnnotations;
            Area = Utils.NormalizeRect(Area);

            // A zero right or bottom edge means no area was given, so the whole display size of
            // the image's matrix is used instead.
            if (Area.Right == 0 || Area.Bottom == 0)
                Area.Size = DisplaySize(Matrix(SquarePixels));

            if (Zoom == 0)
                Zoom = 1.0f;

            // The output size is the area scaled by Zoom. For example, a 200x100 area with Zoom
            // 1.5 gives a 300x150 output rectangle.
            Rectangle rOut = new Rectangle(0, 0, (int)(Area.Width * Zoom), (int)(Area.Height * Zoom));
            Matrix currentMatrix = CoreMatrix(rOut.Size, SquarePixels, StretchModes.NoStretch, Zoom, null, PointF.Empty, true);
            // Shifts the area's top-left corner onto the output origin.
            currentMatrix.Translate(-Area.Left, -Area.Top);
            return PrinterImage(Bits, Planes, ShowAnnotations, currentMatrix, rOut, Frame, PlanarConfig);
        }

        public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, Matrix Matrix, Rectangle FinalArea, int Frame, int PlanarConfig)
        {
            DicomDataSet d;
            byte[] array;
            DrawType drawtype;
            int num;

            // Frames are 1-based. The -1 from the shorter overload passes this check.
            if (Frame == 0)
                throw new DicomException(999, "'Frame' parameter is 1-index not 0, first frame number should be 1");

            if (DataSet.Pixels == null)
                throw new DicomException((IO.CAssociationBase)null, 488);

            // A Bits value of 0 takes BitsStored, and a Planes value of 0 is chosen from whether
            // the image needs colour. Colour also forces 8 bits.
            if (Bits == 0)
                Bits = DataSet.Element(Keyword.BitsStored).ToUshort();

            if (Planes == 0)
            {
                if (NeedsColour(false))
                {
                    Planes = 3;
                    Bits = 8;
                }
                else
                {
                    Planes = 1;
                }
            }

            // The range check runs after the defaults, so a BitsStored value outside 8..16 is
            // rejected here too.
            if (Bits < 8 || Bits > 16)
                throw new DicomException((IO.CAssociationBase)null, 401);

            d = new DicomDataSet();

            // num is the number of bytes per sample: 1 for RGB and MONO8, 2 for MONO16 (9 to 16
            // bits).
            if (Planes == 3)
            {
                drawtype = DrawType.RGB;
                num = 1;
            }
            else if (Bits == 8)
            {
                drawtype = DrawType.MONO8;
                num = 1;
            }
            else
            {
                drawtype = DrawType.MONO16;
                num = 2;
            }

            d.AddPrinterImageDicomData(Bits, Planes, Matrix, FinalArea.Size, AspectRatio(false, false, -1));
            // One sample per plane per pixel. For example, 300x150 RGB gives 300*150*1*3 = 135000
            // bytes, with a row stride of Width*num*Planes.
            array = Utils.NewByte(FinalArea.Height * FinalArea.Width * num * Planes);
            Render(array, null, FinalArea, drawtype, Matrix, FinalArea, FinalArea.Width * num * Planes, num * Planes, Bits, null, true,
                RenderUsage.PRINT, Frame, true, false, true);
            d.AddUSElement(Keyword.BitsAllocated, (ushort)(num * 8));

            // When the new data set is interleaved (RGBRGB) and the caller asks for planar
            // configuration 1, the buffer is rearranged into separate R, G and B planes.
            if (Planes == 3 && (ushort)d[Keyword.PlanarConfiguration].Value == 0 && PlanarConfig == 1)
            {
                byte[] array1 = Utils.NewByte(array.Length);
                // iGrn is the pixel count. For the 135000-byte example it is 45000, so green
                // starts at byte 45000 and blue at byte 90000.
                int iGrn = array.Length / 3;
                int iBlu = 2 * array.Length / 3;

                for (int i = 0; i < iGrn; i++)
                {
                    array1[i] = array[i * 3];
                    array1[i + iGrn] = array[i * 3 + 1];
                    array1[i + iBlu] = array[i * 3 + 2];
                }

                array = array1;
                // Keeps the PlanarConfiguration tag consistent with the rearranged buffer.
                d.SetPlanarConfiguration(1);
            }

            d.Add(new DicomAttribute(Keyword.PixelData, array, d));
            DicomImage pat = new DicomImage(d);
            pat.ClearCaches();
            // The window spans the whole bit range. For 8 bits this gives width 255 and level 1 <<
            // 7 = 128, because the shift applies to Bits - 1.
            pat.Width = (1 << Bits) - 1;
            pat.Level = 1 << Bits - 1;
            return pat;
        }
    }
}
