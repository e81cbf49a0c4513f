using System.Collections.Generic;
using System.Text;

namespace WelroVo
{
    /// <summary>
    /// The path from a data set down to one attribute, through the sequence items above it.
    /// ForEachAttribute hands one shared path to its action for every attribute.
    /// </summary>
    public class SequencePath
    {
        private readonly DicomDataSet root;
        private readonly List<DicomAttribute> attributes = new List<DicomAttribute>();
        private readonly List<int> items = new List<int>();

        internal SequencePath(DicomDataSet root)
        {
            this.root = root;
        }

        /// <summary>The attributes entered on the way down, the target last; one entry means a top-level attribute.</summary>
        public IReadOnlyList<DicomAttribute> ParentAttributes => attributes;

        /// <summary>The attribute the path leads to.</summary>
        public DicomAttribute TargetAttribute => attributes[attributes.Count - 1];

        internal void EnterAttribute(DicomAttribute attribute) => attributes.Add(attribute);

        internal void ExitAttribute() => attributes.RemoveAt(attributes.Count - 1);

        /// <summary>Item numbers are 1-based.</summary>
        internal void StartSequenceItem(int item) => items.Add(item);

        internal void ExitSequenceItem() => items.RemoveAt(items.Count - 1);

        /// <summary>
        /// Formats the path: top gets the root data set and its study, series and instance UIDs
        /// ({1}, {2}, {3}); item gets each enclosing sequence's tag and item number ({0}, {1});
        /// leaf gets the target attribute's tag ({0}).
        /// </summary>
        public string Format(string top, string item, string leaf)
        {
            var text = new StringBuilder(string.Format(top, root, root.StudyUID, root.SeriesUID, root.InstanceUID));
            for (int i = 0; i < items.Count; i++)
                text.Append(string.Format(item, TagOf(attributes[i]), items[i]));
            text.Append(string.Format(leaf, TagOf(TargetAttribute)));
            return text.ToString();
        }

        private static uint TagOf(DicomAttribute attribute) => (uint)(attribute.Group << 16 | attribute.Element);
    }
}
