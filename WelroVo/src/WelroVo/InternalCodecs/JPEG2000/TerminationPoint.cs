/*
 * A candidate cut point in a code block's passes, carrying rate, distortion and slope figures, and
 * ordered for selection.
 */
namespace WelroVo.InternalCodecs.JPEG2000
{
  using System;

  internal class TerminationPoint : IComparable<TerminationPoint>
  {
    public CodeBlock block;
    // rate of change of Distortion with change of rate.
    public double D;
    public double DR;
    public int passes;
    public PacketHeaderLayer pckt;
    public int R;
    public int layer = -1;
    /// <summary>
    /// Sorts by descending DR, with ties broken by fewer passes first.
    /// </summary>
    public int CompareTo(TerminationPoint other)
    {
      if (other.DR != DR)
        return Math.Sign(other.DR - DR);
      return Math.Sign(passes - other.passes);
    }
    public override string ToString()
    {
      return "DR=" + DR + " passes=" + passes;
    }
  }
}
