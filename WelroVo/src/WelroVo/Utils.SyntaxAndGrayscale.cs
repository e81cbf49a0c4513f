/*
 * Helpers for DICOM code that sort transfer syntax UID strings into JPEG families, reduce RGB
 * colours to one grey level, find the masked minimum and maximum of 16-bit pixel data, pick the
 * SOP class UID for a query root and operation, and test or trim UIDs and two-letter VR codes.
 * IsAnyJpeg is built from the three JPEG predicates, and ShortenUntilValidUID loops over IsUID,
 * which wraps CheckUID. Every method is static and none keeps state, so they can be called in any
 * order.
 */
using System;
using System.Drawing;

namespace WelroVo
{
    /// <summary>
    /// Internal, mainly static utility functions
    /// </summary>

    internal static partial class Utils
    {
        /// <summary>
        /// Returns true only for the baseline and extended JPEG syntax constants; any other string,
        /// including an unknown UID, falls through to false.
        /// </summary>
        public static Boolean IsJpegLossy(string s1)
        {
            switch (s1)
            {
                case UIDs.TransferSyntaxes.JPEGBaseline: return true;
                case UIDs.TransferSyntaxes.JPEGExtended: return true;
            }
            return false;
        }

        public static Boolean IsJpegLossless(string s1)
        {
            switch (s1)
            {
                case UIDs.TransferSyntaxes.JPEGLosslessFirstOrder: return true;
                case UIDs.TransferSyntaxes.JPEGLossless: return true;
            }
            return false;
        }

        public static Boolean IsJpeg2000(string s1)
        {
            switch (s1)
            {
                case UIDs.TransferSyntaxes.JPEG2000Lossless: return true;
                case UIDs.TransferSyntaxes.JPEG2000Lossy: return true;

            }
            return false;
        }

        /// <summary>
        /// Short-circuits, so the lossless and JPEG 2000 checks run only when the earlier ones
        /// return false.
        /// </summary>
        public static Boolean IsAnyJpeg(string s1)
        {
            return IsJpegLossy(s1) || IsJpegLossless(s1) || IsJpeg2000(s1);
        }

        public static Byte RGBTOMONOByte(Color C)
        {
            return RGBTOMONO(C.R, C.G, C.B);
        }
        public static UInt16 RGBTOMONOUshort(Color C)
        {
            return RGBTOMONO((UInt16)C.R, (UInt16)C.G, (UInt16)C.B);
        }
        public static UInt32 RGBTOMONOUint(Color C)
        {
            return RGBTOMONO((UInt32)C.R, (UInt32)C.G, (UInt32)C.B);
        }
        /// <summary>
        /// The weights sum to 100, so white (255,255,255) gives 25500/100 = 255, and division
        /// truncates: (100,200,50) gives (3500+10000+750)/100 = 142. The sum is computed in int, so
        /// it cannot wrap before the cast back to byte.
        /// </summary>
        public static Byte RGBTOMONO(Byte r, Byte g, Byte b)
        {
            return (byte)((r * 35 + g * 50 + b * 15) / 100);
        }
        /// <summary>
        /// Operands are promoted to int, and the largest sum, 65535 × 100 = 6,553,500, still fits
        /// before the division and cast.
        /// </summary>
        public static UInt16 RGBTOMONO(UInt16 r, UInt16 g, UInt16 b)
        {
            return (UInt16)((r * 35 + g * 50 + b * 15) / 100);
        }
        /// <summary>
        /// Computed in unsigned 32-bit arithmetic; the Color overload only passes channel values up
        /// to 255.
        /// </summary>
        public static UInt32 RGBTOMONO(UInt32 r, UInt32 g, UInt32 b)
        {
            return (r * (UInt32)35 + g * (UInt32)50 + b * (UInt32)15) / (UInt32)100;
        }

        /// <summary>
        /// Each sample is first ANDed with mask to keep only the stored bits. For signed data, a
        /// masked value above mask &gt;&gt; 1 is treated as negative by subtracting mask + 1. For
        /// example, mask 0x0FFF gives a threshold of 2047, and raw 4095 becomes 4095 − 4095 − 1 =
        /// −1. If p is empty, or every sample is padding, the outputs keep their starting values of
        /// 65535 and 0.
        /// </summary>
        public static void MinAndMax(UInt16[] p, out Int32 mn, out Int32 mx, Boolean ispadded, UInt16 Padvalue, UInt16 mask, Boolean issigned)
        {
            Int32 u;
            UInt16 x;

            mn = System.UInt16.MaxValue;
            mx = 0;
            x = (UInt16)(mask >> 1);
            if (!issigned) x = 32767;

            if (ispadded)
            {
                for (Int32 i = 0; i < p.Length; i++)
                {
                    u = (UInt16)(p[i] & mask);
                    // Padding is compared after masking and before the sign conversion, so
                    // Padvalue must be given as the raw masked bit pattern.
                    if (u == Padvalue) continue;
                    if (issigned && u > x) u = u - mask - 1;
                    if (u < mn) mn = u;
                    if (u > mx) mx = u;
                }
            }
            else
            {
                for (Int32 j = 0; j < p.Length; j++)
                {
                    u = (UInt16)(p[j] & mask);
                    if (issigned && u > x) u = u - mask - 1;
                    if (u < mn) mn = u;
                    if (u > mx) mx = u;
                }
            }
        }

        /// <summary>
        /// Uses a nested switch on root and then operation. Only the CompositeInstance C_GET case
        /// reads NoBulkData. CompositeInstance with C_FIND throws error 555 at once.
        /// </summary>
        internal static UIDString QueryRootToUID(Enums.QueryRoot root, Enums.DicomOperation type, bool NoBulkData)
        {
            UIDString u = "";
            switch (root)
            {
                case Enums.QueryRoot.CompositeInstance:
                    switch (type)
                    {
                        case Enums.DicomOperation.C_FIND:
                            throw new DicomException(555);
                        case Enums.DicomOperation.C_GET:
                            u = NoBulkData ? UIDs.SOPClasses.CompositeInstanceRootRetrieveWithoutBulkData_GET :
                                UIDs.SOPClasses.CompositeInstanceRootRetrieve_GET;
                            break;
                        case Enums.DicomOperation.C_MOVE:
                            u = UIDs.SOPClasses.CompositeInstanceRootRetrieve_MOVE;
                            break;
                    }
                    break;
                case Enums.QueryRoot.GeneralPurposeWorklist:
                    switch (type)
                    {
                        case Enums.DicomOperation.C_FIND:
                            u = UIDs.SOPClasses.GeneralPurposeWorklistQRFIND;
                            break;
                    }
                    break;
                case Enums.QueryRoot.ModalityWorklist:
                    switch (type)
                    {
                        case Enums.DicomOperation.C_FIND:
                            u = UIDs.SOPClasses.ModalityWorklistQRFIND;
                            break;
                    }
                    break;
                case Enums.QueryRoot.Patient:
                    switch (type)
                    {
                        case Enums.DicomOperation.C_FIND:
                            u = UIDs.SOPClasses.PatientRootQR_FIND;
                            break;
                        case Enums.DicomOperation.C_GET:
                            u = UIDs.SOPClasses.PatientRootQR_GET;
                            break;
                        case Enums.DicomOperation.C_MOVE:
                            u = UIDs.SOPClasses.PatientRootQR_MOVE;
                            break;
                    }
                    break;
                case Enums.QueryRoot.PatientStudyOnly:
                    switch (type)
                    {
                        case Enums.DicomOperation.C_FIND:
                            u = UIDs.SOPClasses.PatientStudyOnlyQR_FIND;
                            break;
                        case Enums.DicomOperation.C_GET:
                            u = UIDs.SOPClasses.PatientStudyOnlyQR_GET;
                            break;
                        case Enums.DicomOperation.C_MOVE:
                            u = UIDs.SOPClasses.PatientStudyOnlyQR_MOVE;
                            break;
                    }
                    break;
                case Enums.QueryRoot.Study:
                    switch (type)
                    {
                        case Enums.DicomOperation.C_FIND:
                            u = UIDs.SOPClasses.StudyRootQR_FIND;
                            break;
                        case Enums.DicomOperation.C_GET:
                            u = UIDs.SOPClasses.StudyRootQR_GET;
                            break;
                        case Enums.DicomOperation.C_MOVE:
                            u = UIDs.SOPClasses.StudyRootQR_MOVE;
                            break;
                    }
                    break;
                case Enums.QueryRoot.UnifiedProcedureStep:
                    switch (type)
                    {
                        case Enums.DicomOperation.C_FIND:
                            u = UIDs.SOPClasses.UnifiedProcedureStepPull;
                            break;
                    }
                    break;
            }
            // Any root and operation pair with no case above leaves u empty, so it ends here with
            // error 8 carrying the root's name.
            if (u == "")
                throw new DicomException((DicomErrorSource)null, 8, root.ToString());
            return u;
        }
        /// <summary>
        /// Turns any exception thrown by CheckUID into false, so the caller gets a plain yes or no
        /// instead of the validation error.
        /// </summary>
        public static Boolean IsUID(UIDString x)
        {
            Boolean res;
            try { CheckUID(x); res = true; }
            catch { res = false; }
            return res;
        }
        /// <summary>
        /// The VR is held as a 16-bit value with one character code in each byte. Both bytes must
        /// lie in 65–90, the ASCII range for uppercase A–Z, or the result is false.
        /// </summary>
        public static Boolean IsVR(CVRType v)
        {
            Byte b, c;
            UInt16 w = (UInt16)v;
            b = (Byte)(w & 255);
            c = (Byte)(w >> 8);
            return b >= 65 && b <= 90 && c >= 65 && c <= 90;
        }
        /// <summary>
        /// Removes one trailing character per pass until IsUID accepts what remains. If no prefix
        /// is accepted, it returns the empty string. A long invalid string costs one CheckUID call,
        /// and possibly one caught exception, for each character removed.
        /// </summary>
        public static String ShortenUntilValidUID(String s)
        {
            while (true)
            {
                switch (s)
                {
                    case "": return s;
                    default: if (IsUID(s)) return s; break;
                }
                s = s.Substring(0, s.Length - 1);
            }
        }
    }
}
