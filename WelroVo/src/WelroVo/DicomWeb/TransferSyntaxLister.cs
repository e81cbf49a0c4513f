using System.Collections.Generic;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// The transfer syntaxes and media types the DICOMweb server offers and the clients accept,
    /// taken from the transfer syntaxes accepted for 8 and 16 bit images.
    /// </summary>
    internal static class TransferSyntaxLister
    {
        /// <summary>
        /// The accepted image syntaxes, encapsulated ones only when compressed is set, native ones
        /// only when uncompressed is set, in the accepted lists' order.
        /// </summary>
        internal static IEnumerable<string> GetTransferSyntaxes(bool compressed, bool uncompressed)
        {
            return DicomGlobal.AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit)
                .Concat(DicomGlobal.AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit))
                .Distinct()
                .Where(ts => Utils.IsEncapsulated(ts) ? compressed : uncompressed)
                .ToList();
        }

        /// <summary>
        /// The bulk data media types: multipart application/octet-stream in each syntax.
        /// </summary>
        internal static ContentTypeList VisibleContentTypes()
        {
            return new ContentTypeList(GetTransferSyntaxes(true, true).Select(ts => new ContentType(ContentTypes.MultipartOctetStream.SubType, ts, null, true)));
        }

        /// <summary>
        /// The rendered media types a data set can be returned as: its document type for an
        /// encapsulated document, video for MPEG pixel data, otherwise JPEG, PNG and GIF.
        /// </summary>
        internal static List<string> GetAvailableMediaTypes(DicomDataSet dataSet)
        {
            if (dataSet[Keyword.EncapsulatedDocument].ExistsWithValue)
                return new List<string> { dataSet[Keyword.MIMETypeOfEncapsulatedDocument].Value as string ?? "application/pdf" };
            if (DicomMediaUtilities.IsVideoTransferSyntax(dataSet.OriginalTS))
                return new List<string> { "video/mp4", "video/mpeg" };
            return new List<string> { "image/jpeg", "image/png", "image/gif" };
        }

        /// <summary>
        /// The query level named by a WADO/QIDO resource: studies, series, instances or frames.
        /// </summary>
        internal static QueryLevel ParseQueryLevel(string resource)
        {
            switch (resource)
            {
                case "studies": return QueryLevel.STUDY;
                case "series": return QueryLevel.SERIES;
                case "instances": return QueryLevel.IMAGE;
                case "frames": return QueryLevel.FRAME;
                default: return QueryLevel.NONE;
            }
        }
    }
}
