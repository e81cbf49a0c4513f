/*
 * Holds one JPIP packet's data and position fields, and orders packets by quality layer, then
 * resolution level, then bin ID.
 */
using System;
using System.Drawing;

namespace WelroVo.InternalCodecs.JPIP
{
	#region JPIPPacket

	internal class JPIPPacket : IComparable<JPIPPacket>

	{
		internal RectangleF Area;
		internal int BinID;
		internal int Component;
		internal byte[] Data;
		internal bool Last;
		internal int Layer;
		internal int Level;
		internal int Offset;

		internal int Length { get { return Data.Length; } }

		#region IComparable Members

		/// <summary>
		/// For example, layer 1 sorts before layer 2 whatever the levels, and only equal layer and
		/// level fall through to bin ID.
		/// </summary>
		public int CompareTo( JPIPPacket other )

		{
			if (Layer != other.Layer)
				return Math.Sign( Layer - other.Layer );

			if (Level != other.Level)
				return Math.Sign( Level - other.Level );

			return Math.Sign( BinID - other.BinID );
		}

		#endregion
	}


	#endregion
}
