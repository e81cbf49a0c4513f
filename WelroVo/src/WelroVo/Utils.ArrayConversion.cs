/*
 * Static helpers on the partial Utils class: rectangle union, angle conversion, status-code
 * classification, value swapping, combining two 16-bit parts into one key, array conversions and
 * transfer-syntax checks. The Copy* methods cast each element, so narrowing keeps only low bits.
 * The Convert* methods reinterpret raw memory with Buffer.BlockCopy, so the output length is the
 * input byte count divided by the new element size, and byte order follows the machine. The
 * Reusable variants do the same but return a PixelBuffer. The transfer-syntax checks compare
 * strings against TransferSyntaxes constants, and IsJPIP also calls JpipHandler.Trigger when it
 * matches.
 */
using System;
using WelroVo.Enums;
using System.Drawing;
using SkiaSharp;
using WelroVo.UIDs;

namespace WelroVo {
    // global utils
    static partial class Utils {

        /// <summary>
        /// An empty rectangle acts as identity; RectangleF.Union alone would stretch the result to
        /// take in the empty rectangle's location, such as the origin.
        /// </summary>
        public static RectangleF Union(this RectangleF r1, RectangleF r2) {
            if (r1.IsEmpty)
                return r2;
            if (r2.IsEmpty)
                return r1;
            return System.Drawing.RectangleF.Union(r1, r2);
        }

        public static float RadiansToDegrees(double rad) {
            // The angle is negated before conversion, so Math.PI / 2 becomes -90 before
            // Angle0To360 is applied.
            return Angle0To360((float) (-rad * 180.0 / Math.PI));
        }

        public static double Cube(double x) {
            return x * x * x;
        }

        #region Status
        public static bool IsWarning(int status) {
            switch (status) {
                case 0x0107: return true;
                case 0x0116: return true;
                // Besides the two listed codes, any status whose top nibble is 0xB counts as a
                // warning, e.g. 0xB007.
                default: return (status & 0xf000) == 0xB000;
            }
        }

        /// <summary>
        /// Success is never an error, and neither is any code whose high byte is 0xFF or any
        /// warning; for example 0xC000 is an error, 0xFF00 is not, and 0xB007 is a warning and not
        /// an error.
        /// </summary>
        public static bool IsError(int status) {
            switch (status) {
                case (int)StatusCode.Success: return false;
                default: return ((status & 0xFF00) != 0xFF00) && !IsWarning(status);
            }
        }
        #endregion

        public static void Swap<T>(ref T X, ref T y) {
            T t;
            t = X;
            X = y;
            y = t;
        }

        /// <summary>
        /// g fills the high 16 bits and e the low 16, so g = 0x0028 and e = 0x0010 give 0x00280010;
        /// adding is the same as OR because e never exceeds 16 bits.
        /// </summary>
        public static uint Grel(ushort g, ushort e) {
            return ((uint) g << 16) + e;
        }

        /// <summary>
        /// Returns the Keyword's underlying enum value as a uint, with no splitting into parts.
        /// </summary>
        public static uint Grel(Keyword k) {
            return (uint) k;
        }

        public static int[] CopyByteArrayToIntArray(byte[] b) { 
            int[] a = NewInt(b.Length);
            for (int i = 0; i < b.Length; i++)
                a[i] = (int) b[i];
            return a;
        }

        /// <summary>
        /// In an unchecked context each int keeps only its low 8 bits, so 300 becomes 44 and -1
        /// becomes 255.
        /// </summary>
        public static byte[] CopyIntArrayToByteArray(int[] iArray) {
            var array = NewByte(iArray.Length);
            for (int i = 0; i < iArray.Length; i++)
                array[i] = (byte) iArray[i];
            return array;
        }

        /// <summary>
        /// Only the low 16 bits survive, so 70000 becomes 4464 and -1 becomes 65535.
        /// </summary>
        public static ushort[] CopyIntArrayToUShortArray(int[] iArray) {
            var array = NewUshort(iArray.Length);
            for (int i = 0; i < iArray.Length; i++)
                array[i] = (ushort) iArray[i];
            return array;
        }

        /// <summary>
        /// Keeps each value's low byte, so 0x1234 becomes 0x34; use ConvertUshortArrayToByteArray
        /// to keep both bytes.
        /// </summary>
        public static byte[] CopyUshortArrayToByteArray(ushort[] iArray) {
            var array = NewByte(iArray.Length);
            for (int i = 0; i < iArray.Length; i++)
                array[i] = (byte) iArray[i];
            return array;
        }

        /// <summary>
        /// Each ushort yields two bytes in machine order, so on a little-endian machine 0x1234
        /// becomes 0x34, 0x12.
        /// </summary>
        public static byte[] ConvertUshortArrayToByteArray(ushort[] iArray){
            var array = NewByte(iArray.Length * 2);
            Buffer.BlockCopy(iArray, 0, array, 0, iArray.Length * 2);
            return array;
        }

        /// <summary>
        /// The input length must be even; with an odd length the destination holds fewer bytes than
        /// are copied and BlockCopy throws.
        /// </summary>
        public static uint[] ConvertUshortArrayToUintArray(ushort[] iArray){
            var array = NewUint(iArray.Length / 2);
            Buffer.BlockCopy(iArray, 0, array, 0, iArray.Length * 2);
            return array;
        }

        /// <summary>
        /// Each int yields four bytes in machine order, so the output is four times the input
        /// length.
        /// </summary>
        public static byte[] ConvertUintArrayToByteArray(int[] iArray) {
            var array = NewByte(iArray.Length * 4);
            Buffer.BlockCopy(iArray, 0, array, 0, iArray.Length * 4);
            return array;
        }

        /// <summary>
        /// Each int yields two ushorts, low half first on a little-endian machine.
        /// </summary>
        public static ushort[] ConvertUintArrayToUshortArray(int[] iArray) {
            var array = NewUshort(iArray.Length * 2);
            Buffer.BlockCopy(iArray, 0, array, 0, iArray.Length * 4);
            return array;
        }

        public static ushort[] ConvertByteArrayToUshortArray(byte[] b) {
			// The input length must be a multiple of 2, or BlockCopy throws because the
			// destination is smaller than the copied range.
			var a = NewUshort(b.Length / 2);
            Buffer.BlockCopy(b, 0, a, 0, b.Length);
            return a;
        }

        public static uint[] ConvertByteArrayToUintArray(byte[] b) {
			// The input length must be a multiple of 4 for the same reason; 8 bytes give 2 uints.
			var a = NewUint(b.Length / 4);
            Buffer.BlockCopy(b, 0, a, 0, b.Length);
            return a;
        }

        public static short[] ConvertByteArrayToShortArray(byte[] b) {
			var a = NewShort(b.Length / 2);
            Buffer.BlockCopy(b, 0, a, 0, b.Length);
            return a;
        }

        /// <summary>
        /// Pooled variants follow the same length rules as the plain ones; the caller owns the
        /// returned PixelBuffer and its Data buffer.
        /// </summary>
        public static PixelBuffer<ushort> ConvertByteArrayToUshortArrayReusable(byte[] b) {
            // The bytes are copied straight into r.Data, so Data must hold at least b.Length / 2
            // elements.
            var r = new PixelBuffer<ushort>(b.Length / 2);
            var a = r.Data;
            Buffer.BlockCopy(b, 0, a, 0, b.Length);
            return r;
        }

        public static PixelBuffer<uint> ConvertByteArrayToUintArrayReusable(byte[] b) {
            var r = new PixelBuffer<uint>(b.Length / 4);
            var a = r.Data;
            Buffer.BlockCopy(b, 0, a, 0, b.Length);
            return r;
        }

        public static PixelBuffer<uint> ConvertUshortArrayToUintArrayReusable(ushort[] b) {
            // As in the plain version, an odd ushort count makes the copy larger than the
            // destination.
            var r = new PixelBuffer<uint>(b.Length / 2);
            var a = r.Data;
            Buffer.BlockCopy(b, 0, a, 0, b.Length*2);
            return r;
        }

        public static PixelBuffer<byte> ConvertUshortArrayToByteArrayReusable(ushort[] b) {
            var r = new PixelBuffer<byte>(b.Length * 2);
            var a = r.Data;
            Buffer.BlockCopy(b, 0, a, 0, b.Length * 2);
            return r;
        }

        public static PixelBuffer<byte> ConvertUintArrayToByteArrayReusable(uint[] b) {
            var r = new PixelBuffer<byte>(b.Length * 4);
            var a = r.Data;
            Buffer.BlockCopy(b, 0, a, 0, b.Length * 4);
            return r;
        }

        public static PixelBuffer<ushort> ConvertUintArrayToUshortArrayReusable(uint[] b) {
            var r = new PixelBuffer<ushort>(b.Length * 2);
            var a = r.Data;
            Buffer.BlockCopy(b, 0, a, 0, b.Length * 4);
            return r;
        }

        #region TS
        /// <summary>
        /// The three native syntaxes and null or empty strings are not encapsulated; any other
        /// non-empty string, including the deflated syntaxes and unknown ones, counts as
        /// encapsulated.
        /// </summary>
        public static bool IsEncapsulated(string s) {
            switch (s) {
                case TransferSyntaxes.ExplicitVRBigEndian: return false;
                case TransferSyntaxes.ExplicitVRLittleEndian: return false;
                case TransferSyntaxes.ImplicitVRLittleEndian: return false;
                default: return !string.IsNullOrEmpty(s);
            }
        }

        public static bool IsDeflated(string s) {
            switch (s) {
                case TransferSyntaxes.DeflatedExplicitVRLittleEndian: return true;
                case TransferSyntaxes.JPIPReferencedDeflate: return true;
                default: return false;
            }
        }

        /// <summary>
        /// Throws for any syntax IsDeflated rejects, so check with IsDeflated before calling.
        /// </summary>
        public static string DeflatedEquivalent(string s) {
            switch (s) {
                case TransferSyntaxes.JPIPReferencedDeflate: return TransferSyntaxes.JPIPReferenced;
                case TransferSyntaxes.DeflatedExplicitVRLittleEndian: return TransferSyntaxes.ExplicitVRLittleEndian;
                default:
                    throw new ArgumentException("not a deflated TS");
            }
        }

        public static bool IsJPIP(string s) {
            var r = s == TransferSyntaxes.JPIPReferencedDeflate || s == TransferSyntaxes.JPIPReferenced;
            // Every matching call triggers the JPIP handler, so this check has a side effect and
            // is not a pure query.
            if(r) WelroVo.InternalCodecs.JPEG2000.JpipHandler.Trigger();
            return r;
        }

        public static bool IsExplicit(string s) {
            // Any string but implicit VR little endian counts as explicit, including null.
            return s != TransferSyntaxes.ImplicitVRLittleEndian;
        }

        public static bool IsBigEndian(string s) {
            return s == TransferSyntaxes.ExplicitVRBigEndian;
        }

        public static bool CompatibleSyntaxes(string current, string wanted) {
            // Checks run from exact match, to both being native, to a few listed pairs; most pairs
            // work one way only, so JPEGBaseline to JPEGExtended is compatible but not the
            // reverse, while the two JPIP syntaxes accept each other.
            if (current == wanted) return true;
            if (!IsEncapsulated(current) && !IsEncapsulated(wanted)) return true;
            switch (current) {
                case TransferSyntaxes.JPEGBaseline: return wanted == TransferSyntaxes.JPEGExtended;
                case TransferSyntaxes.JPIPReferenced: return wanted == TransferSyntaxes.JPIPReferencedDeflate;
                case TransferSyntaxes.JPIPReferencedDeflate: return wanted == TransferSyntaxes.JPIPReferenced;
                case TransferSyntaxes.JPEGLosslessFirstOrder: return wanted == TransferSyntaxes.JPEGLossless;
                case TransferSyntaxes.MPEG4_BD: return wanted == TransferSyntaxes.MPEG4;
                default:
                    return false;
            }
        }
        #endregion

    }
}
