namespace WelroVo.Validation
{
    /// <summary>
    /// One step of a validation path: an attribute and the value index or (for a sequence) the
    /// 1-based item number within it.
    /// </summary>
    public class ItemLocation
    {
        public DicomAttribute Attribute { get; }

        public int Index { get; internal set; }

        internal ItemLocation(DicomAttribute attribute, int index)
        {
            Attribute = attribute;
            Index = index;
        }

        /// <summary>A copy, so a location later updated in place does not change a recorded path.</summary>
        internal ItemLocation Clone() => new ItemLocation(Attribute, Index);
    }
}
