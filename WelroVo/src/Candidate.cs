/*
 * Candidate records sort by descending Ratio, so the largest ratio comes first.
 */
using System;

internal class Candidate : IComparable<Candidate> {
	public int CompareTo(Candidate other) {
		// Equal ratios fall back to ascending Passes, so fewer passes rank earlier.
		if (other.Ratio == this.Ratio) {
			return Math.Sign(this.Passes - other.Passes);
		}
		return Math.Sign(other.Ratio - this.Ratio);
	}

	public override string ToString() {
		return "DR=" + this.Ratio + " passes=" + this.Passes;
	}

	public CodeBlock Node;

	public double Weight;

	public double Ratio;

	public int Index = -1;

	public int Passes;

	public PacketEntry Edge;

	public int Rank;
}
