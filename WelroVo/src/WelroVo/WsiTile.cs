using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Drawing.Imaging;
using WelroVo;
using ServiceReference;

namespace WelroVo
{
	/// <summary>
	/// Represents the tile index and corresponding fragments for Whole Slide Imaging (WSI).
	/// </summary>
	public struct WsiTile
	{
		/// <summary>
		/// Gets or sets the index of the tile.
		/// </summary>
		/// <value>The index of the tile.</value>
		public int Index { get; set; }
		/// <summary>
		/// Gets or sets the list of fragments associated with the tile.
		/// </summary>
		/// <value>The fragments associated with the tile.</value>
		public List<WsiTileFragment> Fragments { get; set; }
	}
}
