/*
 * Exposes an image renderer's view settings (window level, rotation, flip, pan, zoom, angle,
 * stretch mode, active flag) as get/set pairs over private fields shared with the rest of the
 * class, and passes patient and attribute access through to DataSet. In this file only SetActive
 * requests a redraw. Bounds and stretch mode check the presentation state chosen for CurrentFrame:
 * when there is one and the DisplayArea feature is on, its displayed area replaces the full image
 * rectangle and its stretch mode replaces the stored one. Attribute adders forward to DataSet,
 * passing an empty VR string when the caller gives none.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

using WelroVo;
using WelroVo.Enums;

internal partial class ImageRenderer : IDisposable
{
    //*** Window level, applying the defaults first if they have not been applied yet
    public float GetLevel()
    {
        if (!defaultsApplied)
            ApplyWindowDefaults(true);
        return level;
    }

    public void SetLevel(float value)
    {
        // Marking the defaults as applied means a later GetLevel won't call ApplyWindowDefaults
        // and overwrite a level set here.
        defaultsApplied = true;
        if (level != value)
            level = value;
    }

    public Size GetImageSize()
    {
        return DataSet.Size;
    }

    internal Rectangle GetBounds(Matrix transform)
    {
        // Rectangle.Round rounds each float coordinate of the transformed bounds to the nearest
        // integer.
        return Rectangle.Round(GetTransformedBounds(transform));
    }

    internal RectangleF GetTransformedBounds(Matrix transform)
    {
        DicomDataSet presentationState = SelectPresentationState(CurrentFrame);
        // The fallback is the whole image rectangle with its origin at zero.
        RectangleF bounds = new RectangleF(Point.Empty, GetImageSize());
        if (presentationState != null && HasFeature(PresentationStateFeatures.DisplayArea))
            bounds = ComputeDisplayArea(presentationState);
        return Utils.BoundingRectangle(transform, bounds);
    }

    //*** Displayed area taken from the presentation state's displayed area selection
    internal Rectangle ComputeDisplayArea(DicomDataSet presentationState)
    {
        Rectangle area = Rectangle.Empty;
        if (presentationState != null && HasFeature(PresentationStateFeatures.DisplayArea))
        {
            ApplyPresentationState(presentationState);
            DicomAttribute selection = presentationState.GetAttributeByKeyword(Keyword.DisplayedAreaSelectionSequence);
            DicomDataSet item = FindSequenceItem(selection, false);
            if (item != null)
            {
                // If either corner value is not an int[], the cast yields null and the indexing
                // below throws.
                int[] topLeft = item.GetAttributeByKeyword(Keyword.DisplayedAreaTopLeftHandCorner).Value as int[];
                int[] bottomRight = item.GetAttributeByKeyword(Keyword.DisplayedAreaBottomRightHandCorner).Value as int[];
                // In DICOM the corners are column/row pairs, so index 0 is x and index 1 is y.
                area = Rectangle.FromLTRB(topLeft[0], topLeft[1], bottomRight[0], bottomRight[1]);
                area = Utils.NormalizeRect(area);
                // The corners are 1-based and inclusive: moving the origin back by one and
                // widening by one turns them into a 0-based rectangle that includes the
                // bottom-right pixel. Corners (1,1) and (512,512) give X=1, Y=1, W=511, H=511,
                // which becomes X=0, Y=0, W=512, H=512.
                area.X--;
                area.Y--;
                area.Width++;
                area.Height++;
            }
        }
        return area;
    }

    public RotateState GetRotation()
    {
        return rotateState;
    }

    public void SetRotation(RotateState value)
    {
        // No redraw is requested here, unlike SetActive; the same holds for the flip, pan, zoom,
        // angle and stretch setters.
        if (value != rotateState)
            rotateState = value;
    }

    public FlipState GetFlip()
    {
        return flipState;
    }

    public void SetFlip(FlipState value)
    {
        if (value != flipState)
            flipState = value;
    }

    public PointF GetPan()
    {
        return panOffset;
    }

    public void SetPan(PointF value)
    {
        if (panOffset != value)
            panOffset = value;
    }

    public bool GetActive()
    {
        return isActive;
    }

    public void SetActive(bool value)
    {
        if (value != isActive)
        {
            isActive = value;
            // The image is redrawn only when the active flag actually changes; setting the same
            // value again does nothing.
            RedrawImage();
        }
    }

    internal void SetPan(Point value)
    {
        // The Point is widened to PointF, and the PointF overload does the work.
        SetPan((PointF)value);
    }

    public float GetZoom()
    {
        // The zoom is kept in cachedWidth, the field that SetZoom writes.
        return cachedWidth;
    }

    //*** Zoom is always positive and never below 0.01
    public void SetZoom(float value)
    {
        // Negative values are mirrored and small ones are clamped: -0.5 gives 0.5, while 0 or
        // 0.001 gives 0.01.
        float zoom = Math.Abs(value);
        if (zoom < 0.01f)
            zoom = 0.01f;
        cachedWidth = zoom;
    }

    public float GetRotationAngle()
    {
        return rotationAngle;
    }

    public void SetRotationAngle(float value)
    {
        rotationAngle = value;
    }

    public StretchModes GetStretchMode()
    {
        return stretchMode;
    }

    public void SetStretchMode(StretchModes value)
    {
        if (stretchMode != value)
            stretchMode = value;
    }

    //*** A presentation state with a displayed area decides the stretch mode
    internal StretchModes ResolveStretchMode()
    {
        DicomDataSet presentationState = SelectPresentationState(CurrentFrame);
        if (presentationState != null && HasFeature(PresentationStateFeatures.DisplayArea))
            return GetStretchMode(presentationState);
        return stretchMode;
    }

    public string GetPatientName()
    {
        return DataSet.Name;
    }

    public void SetPatientName(string value)
    {
        DataSet.Name = value;
    }

    public string GetPatientSex()
    {
        return DataSet.Sex;
    }

    public void SetPatientSex(string value)
    {
        DataSet.Sex = value;
    }

    public DateTime GetBirthDate()
    {
        return DataSet.DateOfBirth;
    }

    public void SetBirthDate(DateTime value)
    {
        DataSet.DateOfBirth = value;
    }

    public DicomAttribute GetAttribute(int group, int element)
    {
        return DataSet[group, element];
    }

    public DicomAttribute GetAttribute(Keyword keyword)
    {
        return DataSet[keyword];
    }

    public string GetPatientId()
    {
        return DataSet.PatientID;
    }

    public void SetPatientId(string value)
    {
        DataSet.PatientID = value;
    }

    public string GetAccessionNumber()
    {
        return DataSet.AccessionNumber;
    }

    public void SetAccessionNumber(string value)
    {
        DataSet.AccessionNumber = value;
    }

    public string GetOriginalTransferSyntax()
    {
        return DataSet.OriginalTS;
    }

    public void AddAttribute(Keyword keyword, byte[] data)
    {
        // Keyword overloads that take raw bytes add them by reference, with an empty VR when none
        // is given.
        DataSet.AddByReference(keyword, "", data);
    }

    public void AddAttribute(Keyword keyword, string vr, byte[] data)
    {
        DataSet.AddByReference(keyword, vr, data);
    }

    public void AddAttribute(int group, int element, object value)
    {
        DataSet.Add(group, element, "", value);
    }

    public void AddAttribute(DicomAttribute attribute)
    {
        DataSet.Add(attribute);
    }

    public void AddAttribute(Keyword keyword, object value)
    {
        DataSet.Add(keyword, "", value);
    }

    public void AddAttributes(IEnumerable<DicomAttribute> attributes)
    {
        DataSet.Add(attributes);
    }

    public void AddAttribute(string name, object value)
    {
        DataSet.Add(name, value);
    }

    public void AddAttribute(Keyword keyword, string vr, object value)
    {
        // The keyword is split into its group and element numbers so that the group/element Add
        // overload, which takes a VR with an object value, can be used.
        DataSet.Add((int)DicomMediaUtilities.GetGroup(keyword), (int)DicomMediaUtilities.GetElement(keyword), vr, value);
    }

    public void AddAttribute(int group, int element, string vr, object value)
    {
        DataSet.Add(group, element, vr, value);
    }

    internal string GetPhotometricInterpretation()
    {
        // The photometric interpretation is read from DataSet.UncompressedPI.
        return DataSet.UncompressedPI;
    }
}
