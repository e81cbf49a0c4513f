using System;

using T = System.String;

namespace WelroVo
{
	class CConnectionDetails
    {
        internal AET CalledAE;
        internal AET CallingAE;
        internal AET RespondingAE;
        internal string RemoteIP;
        internal string LocalIP;
        internal int RemotePort;
        internal int LocalPort;

		/// <summary>
		/// Station title that compares by text with leading and trailing whitespace removed, so "
		/// ABC " and "ABC" are equal and hash alike.
		/// </summary>
		internal class AET
		{
            readonly T s;

            AET(T s1)
			{
				s = s1.Trim();
			}

			internal int Length { get { return s.Length; } }

			public static implicit operator T(AET u)
			{
				return u.s.Trim();
			}

			/// <summary>
			/// Converting from null throws, because the constructor calls Trim on the input.
			/// </summary>
			public static implicit operator AET(T s1)
			{
				return new AET(s1);
			}

			/// <summary>
			/// Either operand being null throws rather than comparing, since both fields are read
			/// directly.
			/// </summary>
			public static bool operator ==(AET a, AET b)
			{
				return a.s == b.s;
			}
			public static bool operator != (AET a, AET b)
			{
				return a.s != b.s;
			}

			public static bool operator ==(AET a, T b)
			{
				return a.s == b.Trim();
			}
			public static bool operator != (AET a, T b)
			{
				return a.s != b.Trim();
			}

			public override bool Equals(Object a)
			{
				return a is AET other && other.s == s;
			}

            public override int GetHashCode()
            {
                return s.GetHashCode();
            }

        }
	}
}
