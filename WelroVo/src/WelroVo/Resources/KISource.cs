using System.IO;

namespace WelroVo
{
    /// <summary>
    /// Source of the data dictionary that CDataDict deserialises: the embedded DataDictionary.xml
    /// (DataContract XML generated from dcmtk's dicom.dic).
    /// </summary>
    internal static class KISource
    {
        internal static byte[] _getDict()
        {
            using (Stream s = typeof(KISource).Assembly.GetManifestResourceStream("WelroVo.Resources.DataDictionary.xml"))
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
