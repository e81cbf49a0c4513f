/*
 * Holds the endpoints and application entity titles of an association, with each title kept in a
 * small wrapper that trims it and converts to and from a plain string.
 */
using System;

using T = System.String;

namespace WelroVo
{
	class AssociationParameters
    {
        internal AeTitleCodec applicationEntityTitle;
        internal AeTitleCodec callingApplicationEntityTitle;
        internal AeTitleCodec respondingApplicationEntityTitle;
        internal string sRemoteHost;
        internal string sLocalHost;
        internal int iRemotePort;
        internal int iLocalPort;

		internal class AeTitleCodec
		{
            /// <summary>
            /// Stored already trimmed, so Length and every comparison ignore leading and trailing
            /// spaces.
            /// </summary>
            readonly T s;

            AeTitleCodec(T s1)
			{
				s = s1.Trim();
			}

			internal int Length { get { return s.Length; } }

			public static implicit operator T(AeTitleCodec u)
			{
				return u.s.Trim();
			}

			public static implicit operator AeTitleCodec(T s1)
			{
				return new AeTitleCodec(s1);
			}

			internal static AeTitleCodec Encode(T s1)
			{
				return s1;
			}

			public static bool operator ==(AeTitleCodec a, AeTitleCodec b)
			{
				return a.s == b.s;
			}
			public static bool operator != (AeTitleCodec a, AeTitleCodec b)
			{
				return a.s != b.s;
			}

			/// <summary>
			/// The string side is trimmed before comparing, so a title built from "ABC " equals "
			/// ABC".
			/// </summary>
			public static bool operator ==(AeTitleCodec a, T b)
			{
				return a.s == b.Trim();
			}
			public static bool operator != (AeTitleCodec a, T b)
			{
				return a.s != b.Trim();
			}

			public override bool Equals(Object a)
			{
				return a is AeTitleCodec other && other.s == s;
			}

            /// <summary>
            /// Hashes the trimmed text, matching Equals, so titles that differ only in outer spaces
            /// share a hash.
            /// </summary>
            public override int GetHashCode()
            {
                return s.GetHashCode();
            }

        }
	}
}
