/*
 * Holds a UID as a string with padding characters trimmed from both ends, converts implicitly to
 * and from string and UID, and compares by that trimmed text. ToString adds the registered
 * description when the UID has one.
 */
using System;

using WelroVo.UIDs;

namespace WelroVo
{
    internal class UIDString
    {
        private readonly string s;

        private UIDString(string s1)
        {
            // A null input leaves s null.
            s = s1?.Trim(DicomAttribute.PaddingChars2);
        }

        public uint Length => (uint) s.Length;

        public static implicit operator string(UIDString u)
        {
            return u.s;
        }

        public static implicit operator UIDString(UID arg)
        {
            return new UIDString((string) arg);
        }

        public static implicit operator UIDString(string s1)
        {
            return new UIDString(s1);
        }

        public static bool operator ==(UIDString a,
                                       UIDString b)
        {
            return a.s == b.s;
        }

        public static bool operator !=(UIDString a,
                                       UIDString b)
        {
            return a.s != b.s;
        }

        /// <summary>
        /// Only the wrapped side is trimmed; b is compared as given, so a padded string does not
        /// match.
        /// </summary>
        public static bool operator ==(UIDString a,
                                       string    b)
        {
            return a.s == b;
        }

        public static bool operator !=(UIDString a,
                                       string    b)
        {
            return a.s != b;
        }

        public override bool Equals(object a)
        {
            // A plain string argument gives false here, unlike the == overload that takes a
            // string.
            return a is UIDString other && other.s == s;
        }

        public override int GetHashCode()
        {
            return s.GetHashCode();
        }

        /// <summary>
        /// object.Equals avoids the overloaded ==, which reads a.s and would throw when a is null.
        /// </summary>
        public static bool IsNull(UIDString a)
        {
            return object.Equals(a, null);
        }

        public override string ToString()
        {
            // A UID registered in DicomGlobal.uidNames is shown with its description in brackets.
            if (DicomGlobal.uidNames.ContainsKey(s))
                return s + " (" + DicomGlobal.uidNames[s] + ")";
            return s;
        }
    }
}
