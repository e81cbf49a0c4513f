/*
 * Exposes an image's view settings (flip, rotation, scroll, zoom, angle, stretch mode) and works
 * out the area to display. That area is either the full image size or the displayed area from a
 * presentation state, transformed by a caller-supplied matrix. The presentation state is looked up
 * for the current Frame and honoured when UsePSFeature allows DisplayArea. The same check also
 * lets it override the stretch mode. Patient attributes, element indexers and the Add, Read and
 * Write calls are forwarded to the underlying DataSet.
 */
using WelroVo.Enums;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace WelroVo
{
    internal partial class DicomImage : IDisposable
    {
        internal Rectangle DisplayArea(Matrix Matrix)
        {
            // Rectangle.Round rounds X, Y, Width and Height independently to the nearest integer.
            return Rectangle.Round(DisplayAreaF(Matrix));
        }

        internal RectangleF DisplayAreaF(Matrix Matrix)
        {
            var ps = UsedPresentationState(Frame);
            // This full-size rectangle at the origin is the default when there is no presentation
            // state or its display-area feature is off.
            var rc = new RectangleF(Point.Empty, Size);
            if (ps != null)
            {
                // When no matching sequence item exists, PSArea returns Rectangle.Empty, and that
                // replaces the full-size default.
                if (UsePSFeature(PresentationStateFeatures.DisplayArea))
                    rc = PSArea(ps);
            }
            // The matrix is applied last, so the full-size and presentation-state areas go through
            // the same transform.
            rc = Utils.BoundingRectangle(Matrix, rc);
            return rc;
        }

        internal Rectangle PSArea(DicomDataSet ps)
        {
            var rc = Rectangle.Empty;
            if (ps != null)
            {
                if (UsePSFeature(PresentationStateFeatures.DisplayArea))
                {
                    CheckDisplayedAreaSelectionSequence(ps);
                    var dasq = ps.Element(Keyword.DisplayedAreaSelectionSequence);
                    DicomDataSet item = MatchingItem(dasq, false);
                    if (item != null)
                    {
                        // These corners are the DICOM displayed-area corners, given as 1-based
                        // column and row pixel positions.
                        var tl = item.Element(Keyword.DisplayedAreaTopLeftHandCorner).Value as int[];
                        var br = item.Element(Keyword.DisplayedAreaBottomRightHandCorner).Value as int[];
                        rc = Rectangle.FromLTRB(tl[0], tl[1], br[0], br[1]);
                        rc = Utils.NormalizeRect(rc);
                        // This shifts the 1-based inclusive corners to a 0-based origin and widens
                        // the rectangle to include the last pixel. For example, corners (1,1) and
                        // (512,512) give X=1, Y=1, W=511, H=511 from FromLTRB, and X=0, Y=0,
                        // W=512, H=512 after this step.
                        rc.X--; rc.Y--; rc.Width++; rc.Height++;
                    }
                }
            }
            return rc;
        }

        public FlipState FlipState
        {
            get { return m_flipState; }
            set
            {
                // The value is stored only when it changes; nothing else is triggered here.
                if (value != m_flipState)
                {
                    m_flipState = value;
                }
            }
        }

        public RotateState RotateState
        {
            get { return m_rotateState; }
            set
            {
                if (value != m_rotateState)
                {
                    m_rotateState &= RotateState.doRotateRight;
                    m_rotateState = value;
                }
            }
        }

        public PointF Scroll
        {
            get
            {
                return m_scroll;
            }
            set
            {
                if (m_scroll != value)
                {
                    m_scroll = value;
                }
            }
        }

        public bool ShowUpdates
        {
            get { return m_showUpdates; }
            set
            {
                // Setting the same value again does nothing. A real change refreshes through
                // InternalUpdateAll.
                if (value != m_showUpdates)
                {
                    m_showUpdates = value;
                    this.InternalUpdateAll();
                }
            }
        }

        internal void SetScrollPosition(Point pos)
        {
            // The integer Point converts implicitly to PointF, so scroll positions set here are
            // always whole numbers.
            Scroll = pos;
        }

        public float Zoom
        {
            get { return m_zoom; }
            set
            {
                // Negative zooms are made positive, and anything below 0.01 is raised to 0.01. So
                // -2 becomes 2, and -0.005 becomes 0.005 and then 0.01, which keeps the zoom from
                // being zero.
                var z = Math.Abs(value);
                if (z < 0.01f)
                    z = 0.01f;
                m_zoom = z;
            }
        }

        public float Angle
        {
            get { return m_angle; }
            set { m_angle = value; }
        }

        public StretchModes StretchMode
        {
            get { return m_stretchMode; }
            set
            {
                if (m_stretchMode != value)
                    m_stretchMode = value;
            }
        }

        /// <summary>
        /// This reports the mode actually in effect: the presentation state's display mode wins
        /// under the same conditions that make DisplayAreaF use the presentation-state area.
        /// Otherwise the user-set StretchMode is returned.
        /// </summary>
        internal StretchModes StretchModeUsingPS
        {
            get
            {
                var ps = UsedPresentationState(Frame);
                if (ps != null)
                {
                    if (UsePSFeature(PresentationStateFeatures.DisplayArea))
                        return PsDisplayMode(ps);
                }
                return m_stretchMode;
            }
        }

        public string Name
        {
            get { return DataSet.Name; }
            set { DataSet.Name = value; }
        }

        public string Sex
        {
            get { return DataSet.Sex; }
            set { DataSet.Sex = value; }
        }

        public DateTime DateOfBirth
        {
            get { return DataSet.DateOfBirth; }
            set { DataSet.DateOfBirth = value; }
        }

        public DicomAttribute this[int Group, int Element]
        {
            // Read-only lookups; adding values goes through the Add overloads.
            get { return DataSet[Group, Element]; }
        }

        public DicomAttribute this[Keyword Keyword]
        {
            get { return DataSet[Keyword]; }
        }

        public string PatientID
        {
            get { return DataSet.PatientID; }
            set { DataSet.PatientID = value; }
        }

        public string AccessionNumber
        {
            get { return DataSet.AccessionNumber; }
            set { DataSet.AccessionNumber = value; }
        }

        public string OriginalTs
        {
            get
            {
                return DataSet.OriginalTS;
            }
        }

        public void AddByReference(Keyword keyword, byte[] Value)
        {
            DataSet.AddByReference(keyword, "", Value);
        }

        public void AddByReference(Keyword keyword, string VR, byte[] Value)
        {
            DataSet.AddByReference(keyword, VR, Value);
        }

        public void Add(int Group, int Element, object Value)
        {
            DataSet.Add(Group, Element, "", Value);
        }

        public void Add(DicomAttribute attribute)
        {
            DataSet.Add(attribute);
        }

        public void Add(Keyword Keyword, object Value)
        {
            DataSet.Add(Keyword, "", Value);
        }

        public void Add(IEnumerable<DicomAttribute> attributes)
        {
            DataSet.Add(attributes);
        }

        public void Add(string Keyword, object Value)
        {
            DataSet.Add(Keyword, Value);
        }

        public void Add(Keyword Keyword, string VR, object Value)
        {
            // The keyword is split into group and element numbers through Utils before being
            // forwarded with the given VR.
            DataSet.Add(Utils.Group(Keyword), Utils.Element(Keyword), VR, Value);
        }

        public void Add(int Group, int Element, string VR, object Value)
        {
            DataSet.Add(Group, Element, VR, Value);
        }

        internal string UncompressedPI
        {
            get
            {
                return DataSet.UncompressedPI;
            }
        }

        internal bool IsMono()
        {
            return DataSet.IsMono();
        }

        public void Read(string FileName, ReadBehaviours readBehaviours = null)
        {
            // Reads into the existing DataSet instance, as the byte-array overload also does.
            DataSet.Read(FileName, readBehaviours);
        }

        public void Read(Stream Stream, ReadBehaviours readBehaviours = null)
        {
            // Unlike the other Read overloads, this replaces DataSet with a newly constructed
            // instance built from the stream.
            DataSet = new DicomDataSet(Stream, readBehaviours);
        }

        public void Read(byte[] Array, ReadBehaviours readBehaviours = null)
        {
            DataSet.Read(Array, readBehaviours);
        }

        public void ReadURL(string URL)
        {
            // The whole response is downloaded into memory and then parsed as a byte array.
            // Download failures surface as WebException, and the client is disposed by the using
            // block.
            using (WebClient wc = new WebClient())
            {
                Read(wc.DownloadData(URL), null);
            }
        }

        public void Write(string FileName, string TransferSyntax, object Quality)
        {
            // Quality is passed through untyped; what it accepts depends on DataSet.Write and the
            // chosen transfer syntax.
            DataSet.Write(FileName, TransferSyntax, Quality);
        }

        public void Write(string FileName, bool isPart10)
        {
            DataSet.Write(FileName, isPart10);
        }

        public void Write(string FileName, string TransferSyntax)
        {
            DataSet.Write(FileName, TransferSyntax);
        }

    }
}
