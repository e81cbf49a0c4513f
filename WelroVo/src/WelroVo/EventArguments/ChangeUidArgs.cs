using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// Event data for DicomGlobal.OnChangeUid: the library is about to replace a UID (for example
    /// after lossy compression). The handler may set NewUID, or refuse with AllowChange = false.
    /// </summary>
    public class ChangeUidArgs
    {
        internal ChangeUidArgs(DicomDataSet dataSet, ChangeUidReason reason, string originalUid, object context)
        {
            DataSet = dataSet;
            Reason = reason;
            OriginalUID = originalUid;
            Context = context;
        }

        /// <summary>The data set whose UID is changed.</summary>
        public DicomDataSet DataSet { get; }

        /// <summary>Why the UID is changed.</summary>
        public ChangeUidReason Reason { get; }

        /// <summary>The UID before the change.</summary>
        public string OriginalUID { get; }

        /// <summary>Caller-supplied context, may be null.</summary>
        public object Context { get; }

        /// <summary>The UID to use.</summary>
        public string NewUID { get; set; }

        /// <summary>False refuses the change; the original UID is kept.</summary>
        public bool AllowChange { get; set; } = true;
    }
}
