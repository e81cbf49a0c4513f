/*
 * Orders JPEG 2000 packet headers for the progression sequence. Packets compare first by
 * ProgressionIndex, then by layer (l), resolution (r), component (i) and position (Y, X), in the
 * order the active progression names. Prepare writes ProgressionIndex from the POC entries, and
 * Compare uses it to pick each packet's order from poc.Ppoc, so Prepare has to run before a sort
 * when POC data is present.
 */
using System;
using System.Collections.Generic;

namespace WelroVo.InternalCodecs.JPEG2000
{
	internal class ProgressionSorter : IComparer<PacketHeaderLayer>
	{
		public ProgressionSorter(int p, POC_Data poc1) {
			ProgressionType = p;
			poc = poc1;
		}

		public int Compare(PacketHeaderLayer x, PacketHeaderLayer y) {
			if (x.ProgressionIndex != y.ProgressionIndex)
				return Math.Sign(x.ProgressionIndex - y.ProgressionIndex);

			// Both packets share one index at this point; an index outside Ppoc, such as a
			// negative one, falls back to the default ProgressionType given to the constructor.
			var order = (poc != null && x.ProgressionIndex >= 0 && x.ProgressionIndex < poc.Ppoc.Length)
				? (int)poc.Ppoc[x.ProgressionIndex]
				: ProgressionType;

			switch (order) {
				case 0: // LRCP
					if (x.l != y.l)
						return Math.Sign(x.l - y.l);
					if (x.r != y.r)
						return Math.Sign(x.r - y.r);
					if (x.i != y.i)
						return Math.Sign(x.i - y.i);
					if (x.Y != y.Y)
						return Math.Sign(x.Y - y.Y);
					if (x.X == y.X)
						return 0;
					else
						return Math.Sign(x.X - y.X);
				case 1: // RLCP
					if (x.r != y.r)
						return Math.Sign(x.r - y.r);
					if (x.l != y.l)
						return Math.Sign(x.l - y.l);
					if (x.i != y.i)
						return Math.Sign(x.i - y.i);
					if (x.Y != y.Y)
						return Math.Sign(x.Y - y.Y);
					if (x.X == y.X)
						return 0;
					else
						return Math.Sign(x.X - y.X);
				case 2: // RPCL
					if (x.r != y.r)
						return Math.Sign(x.r - y.r);
					if (x.Y != y.Y)
						return Math.Sign(x.Y - y.Y);
					if (x.X != y.X)
						return Math.Sign(x.X - y.X);
					if (x.i != y.i)
						return Math.Sign(x.i - y.i);
					if (x.l == y.l)
						return 0;
					else
						return Math.Sign(x.l - y.l);
				case 3: // PCRL
					if (x.Y != y.Y)
						return Math.Sign(x.Y - y.Y);
					if (x.X != y.X)
						return Math.Sign(x.X - y.X);
					if (x.i != y.i)
						return Math.Sign(x.i - y.i);
					if (x.r != y.r)
						return Math.Sign(x.r - y.r);
					if (x.l == y.l)
						return 0;
					else
						return Math.Sign(x.l - y.l);
				case 4: // CPRL
					if (x.i != y.i)
						return Math.Sign(x.i - y.i);
					if (x.Y != y.Y)
						return Math.Sign(x.Y - y.Y);
					if (x.X != y.X)
						return Math.Sign(x.X - y.X);
					if (x.r != y.r)
						return Math.Sign(x.r - y.r);
					if (x.l == y.l)
						return 0;
					else
						return Math.Sign(x.l - y.l);
				// Order codes outside 0 to 4 are not orderings this comparer handles, so the sort
				// fails with an exception.
				default:
					throw new DicomException(DicomError.Unspecified);
			}
		}

		public void Prepare(IEnumerable<PacketHeaderLayer> list) {

			if (poc == null) {
				return;
			}

			// Entries are walked from last to first, so an item matched by several entries ends up
			// with the lowest one; a packet inside both entry 0 and entry 2 gets index 0.
			var p = poc.Ppoc.Length - 1;

			while (p >= 0) {
				using (var listEnum = list.GetEnumerator()) {
					while (listEnum.MoveNext()) {
						var item = listEnum.Current;
						// Resolution and component ranges include the start and exclude the end,
						// and only layers below LYEpoc qualify; unmatched items keep their earlier
						// index.
						if ((item.header.r >= poc.RSpoc[p]) &&
							(item.header.r < poc.REpoc[p]) &&
							(item.header.i >= poc.CSpoc[p]) &&
							(item.header.i < poc.CEpoc[p]) &&
							(item.l < poc.LYEpoc[p])) {
							item.ProgressionIndex = p;
						}
					}
				}
				p--;
			}
		}

		private readonly POC_Data poc;
		private readonly int ProgressionType;
	}
}
