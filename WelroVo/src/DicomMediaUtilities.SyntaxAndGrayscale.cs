/*
 * Decides whether stored pixel data in one transfer syntax can be delivered as another, groups
 * JPEG syntaxes, turns colors into gray levels with fixed integer weights, finds the value range
 * of a pixel buffer, and maps a query root plus DIMSE operation to its SOP class UID. All members
 * are static and keep no state. Only IsJpegFamilySyntax builds on the other syntax predicates, and
 * the ToGrayscale methods pass their channels to the matching WeightedLuminance method.
 */
using WelroVo;
using WelroVo.Enums;
using System.Drawing;
using SOPClasses = WelroVo.UIDs.SOPClasses;
using TransferSyntaxes = WelroVo.UIDs.TransferSyntaxes;

internal static partial class DicomMediaUtilities
{
    /// <summary>
    /// Determines whether data stored in one transfer syntax can be delivered as the preferred transfer syntax.
    /// </summary>
    /// <param name="TransferSyntaxUIDinFile">The transfer syntax of the stored data.</param>
    /// <param name="preferredTS">The preferred transfer syntax.</param>
    /// <returns>
    ///   <c>true</c> if the two transfer syntaxes are compatible; otherwise, <c>false</c>.
    /// </returns>
    public static bool AreCompatibleSyntaxes(string TransferSyntaxUIDinFile, string preferredTS)
    {
        // Identical UIDs always pass, before any encapsulation test.
        if (TransferSyntaxUIDinFile == preferredTS)
        {
            return true;
        }

        // Any two syntaxes that IsEncapsulated reports as not encapsulated are accepted as
        // interchangeable.
        if (!IsEncapsulated(TransferSyntaxUIDinFile) && !IsEncapsulated(preferredTS))
        {
            return true;
        }

        // These JPEG pairs are tested in this direction only. Baseline stored with Extended
        // preferred returns true, but the reverse order is not matched by this check.
        if (TransferSyntaxUIDinFile == TransferSyntaxes.JPEGBaseline && preferredTS == TransferSyntaxes.JPEGExtended)
        {
            return true;
        }

        if (TransferSyntaxUIDinFile == TransferSyntaxes.JPEGLosslessFirstOrder && preferredTS == TransferSyntaxes.JPEGLossless)
        {
            return true;
        }

        // The two JPIP referenced syntaxes are accepted in either direction by this check and the
        // next.
        if (TransferSyntaxUIDinFile == TransferSyntaxes.JPIPReferenced && preferredTS == TransferSyntaxes.JPIPReferencedDeflate)
        {
            return true;
        }

        if (TransferSyntaxUIDinFile == TransferSyntaxes.JPIPReferencedDeflate && preferredTS == TransferSyntaxes.JPIPReferenced)
        {
            return true;
        }

        // MPEG4_BD data is accepted only when MPEG4 is preferred. Any other preference returns
        // false here without reaching the final return.
        if (TransferSyntaxUIDinFile == TransferSyntaxes.MPEG4_BD)
        {
            return preferredTS == TransferSyntaxes.MPEG4;
        }

        return false;
    }

    public static bool IsJpegBaselineOrExtended(string TransferSyntaxUIDinFile)
    {
        return ((TransferSyntaxUIDinFile == TransferSyntaxes.JPEGBaseline) ||
            (TransferSyntaxUIDinFile == TransferSyntaxes.JPEGExtended));
    }

    public static bool IsJpegBaselineOrExtendedSyntax(string TransferSyntaxUIDinFile)
    {
        return ((TransferSyntaxUIDinFile == TransferSyntaxes.JPEGBaseline) ||
            (TransferSyntaxUIDinFile == TransferSyntaxes.JPEGExtended));
    }

    public static bool IsJpeg2000Syntax(string TransferSyntaxUIDinFile)
    {
        return ((TransferSyntaxUIDinFile == TransferSyntaxes.JPEG2000Lossless) ||
            (TransferSyntaxUIDinFile == TransferSyntaxes.JPEG2000Lossy));
    }

    public static bool IsJpegFamilySyntax(string TransferSyntaxUIDinFile)
    {
        // True for JPEG Baseline, JPEG Extended, JPEG 2000 Lossless or JPEG 2000 Lossy.
        return IsJpegBaselineOrExtended(TransferSyntaxUIDinFile) ||
            IsJpegBaselineOrExtendedSyntax(TransferSyntaxUIDinFile) ||
            IsJpeg2000Syntax(TransferSyntaxUIDinFile);
    }

    /// <summary>
    /// Converts a color into its equivalent gray level.
    /// </summary>
    /// <param name="color">Color to convert.</param>
    /// <returns></returns>
    public static byte ToGrayscaleByte(Color color)
    {
        // Alpha is ignored. Only R, G and B reach the weighting.
        return WeightedLuminanceByte(color.R, color.G, color.B);
    }

    public static ushort ToGrayscaleUShort(Color color)
    {
        return WeightedLuminanceUShort((ushort)color.R, (ushort)color.G, (ushort)color.B);
    }

    public static uint ToGrayscaleUInt(Color color)
    {
        return WeightedLuminanceUInt((uint)color.R, (uint)color.G, (uint)color.B);
    }

    public static byte WeightedLuminanceByte(byte R, byte G, byte B)
    {
        // The weights 35, 50 and 15 sum to 100, so the result never exceeds the largest input. The
        // arithmetic is int and integer division truncates. For R=200, G=100, B=50: (7000 + 5000 +
        // 750) / 100 = 127.
        int val = (R * 35 + G * 50 + B * 15) / 100;

        return (byte)val;
    }

    public static ushort WeightedLuminanceUShort(ushort R, ushort G, ushort B)
    {
        int val = (R * 35 + G * 50 + B * 15) / 100;

        return (ushort)val;
    }

    public static uint WeightedLuminanceUInt(uint R, uint G, uint B)
    {
        // The sum is computed in uint. With channels from a Color, each at most 255, the largest
        // sum is 25500.
        return (R * 35 + G * 50 + B * 15) / 100;
    }

    public static void ScanSegmentBounds(ushort[] pixels, out int left, out int right, bool monoChrome1, ushort paddingValue, ushort mask, bool signed)
    {
        // Starting values that the first counted pixel replaces. With an empty array, or when
        // every pixel is skipped, left stays 65535 and right stays 0.
        left = ushort.MaxValue;
        right = 0;
        // For signed data the threshold is half the mask, so values above it count as negative.
        // With mask 0x0FFF it is 0x07FF.
        ushort threshold = (ushort)(mask / 2);

        if (!signed)
            threshold = 0x7FFF;

        if (monoChrome1)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                int us = pixels[i] & mask;

                // In the MONOCHROME1 branch, pixels equal to the padding value after masking are
                // left out of the range. The other branch has no such skip.
                if (us == paddingValue)
                    continue;

                // This folds a signed value into two's complement within the mask width. With mask
                // 0x0FFF, 0x0FFE becomes 0x0FFE - 0x0FFF - 1 = -2.
                if (signed && us > threshold)
                    us = us - mask - 1;

                if (us < left)
                {
                    left = us;
                }

                if (us > right)
                {
                    right = us;
                }
            }
        }
        else
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                int us = pixels[i] & mask;

                // Same fold as in the MONOCHROME1 loop.
                if (signed && us > threshold)
                    us = us - mask - 1;

                if (us < left)
                {
                    left = us;
                }

                if (us > right)
                {
                    right = us;
                }
            }
        }
    }

    internal static DicomUid ResolveQueryClass(QueryRoot queryRoot, DicomOperation operation, bool withoutBulkData)
    {
        // Remains unchanged when no case below sets it, which is what the check before the return
        // detects.
        DicomUid uid = DicomUid.FromString("");

        switch (queryRoot)
        {
            case QueryRoot.Patient:
                // Patient, Study and PatientStudyOnly roots each map C_GET, C_FIND and C_MOVE. Any
                // other operation leaves uid unset, and the final check then throws.
                if (DicomOperation.C_GET == operation)
                    uid = DicomUid.FromString(SOPClasses.PatientRootQR_GET);
                else if (DicomOperation.C_FIND == operation)
                    uid = DicomUid.FromString(SOPClasses.PatientRootQR_FIND);
                else if (DicomOperation.C_MOVE == operation)
                    uid = DicomUid.FromString(SOPClasses.PatientRootQR_MOVE);
                break;
            case QueryRoot.Study:
                if (DicomOperation.C_GET == operation)
                    uid = DicomUid.FromString(SOPClasses.StudyRootQR_GET);
                else if (DicomOperation.C_FIND == operation)
                    uid = DicomUid.FromString(SOPClasses.StudyRootQR_FIND);
                else if (DicomOperation.C_MOVE == operation)
                    uid = DicomUid.FromString(SOPClasses.StudyRootQR_MOVE);
                break;
            case QueryRoot.PatientStudyOnly:
                if (DicomOperation.C_GET == operation)
                    uid = DicomUid.FromString(SOPClasses.PatientStudyOnlyQR_GET);
                else if (DicomOperation.C_FIND == operation)
                    uid = DicomUid.FromString(SOPClasses.PatientStudyOnlyQR_FIND);
                else if (DicomOperation.C_MOVE == operation)
                    uid = DicomUid.FromString(SOPClasses.PatientStudyOnlyQR_MOVE);
                break;
            case QueryRoot.CompositeInstance:
                if (DicomOperation.C_GET == operation)
                {
                    // withoutBulkData is read only here, for a composite instance C_GET.
                    if (withoutBulkData)
                        uid = DicomUid.FromString(SOPClasses.CompositeInstanceRootRetrieveWithoutBulkData_GET);
                    else
                        uid = DicomUid.FromString(SOPClasses.CompositeInstanceRootRetrieve_GET);
                }
                else if (DicomOperation.C_FIND == operation)
                    throw new DicomException(555);
                else if (DicomOperation.C_MOVE == operation)
                    uid = DicomUid.FromString(SOPClasses.CompositeInstanceRootRetrieve_MOVE);
                break;
            case QueryRoot.ModalityWorklist:
                // The two worklist roots and UnifiedProcedureStep map only C_FIND. Any other
                // operation falls through to the final exception.
                if (DicomOperation.C_FIND == operation)
                    uid = DicomUid.FromString(SOPClasses.ModalityWorklistQRFIND);
                break;
            case QueryRoot.GeneralPurposeWorklist:
                if (DicomOperation.C_FIND == operation)
                    uid = DicomUid.FromString(SOPClasses.GeneralPurposeWorklistQRFIND);
                break;
            case QueryRoot.UnifiedProcedureStep:
                if (DicomOperation.C_FIND == operation)
                    uid = DicomUid.FromString(SOPClasses.UnifiedProcedureStepPull);
                break;
        }

        // Reached with uid unchanged when the root or operation had no mapping. The exception
        // carries the query root's name.
        if (DicomUid.AreEqual(uid, ""))
            throw new DicomException((DicomStreamBase)null, 8, queryRoot.ToString());

        return uid;
    }
}
