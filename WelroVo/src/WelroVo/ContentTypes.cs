/*
 * Holds one shared instance per DICOM web media type, each built once in the static constructor
 * from an outer media type, an optional inner part type and a transfer syntax UID. The fields are
 * read-only, so every caller gets the same objects.
 */
using WelroVo.DicomWeb;
using WelroVo.UIDs;

namespace WelroVo
{
    internal static class ContentTypes
    {
        /// <summary>
        /// The only type whose outer media type is not multipart/related, which is why its inner
        /// part type is null.
        /// </summary>
        public static readonly ContentType DicomJson;

        /// <summary>
        /// Same inner type as DicomJson, but wrapped in multipart/related so each part carries one
        /// JSON body.
        /// </summary>
        public static readonly ContentType MultipartDicomJson;

        public static readonly ContentType MultipartDicom;

        public static readonly ContentType MultipartDicomXml;

        public static readonly ContentType MultipartOctetStream;

        public static readonly ContentType MultipartJpeg;

        public static readonly ContentType MultipartPng;

        public static readonly ContentType MultipartGif;

        public static readonly ContentType MultipartHtml;

        public static readonly ContentType MultipartText;

        static ContentTypes()
        {
            // The explicit VR little endian UID is attached to every DICOM-encoded type; the image
            // and text types below carry an empty transfer syntax.
            DicomJson = new ContentType("application/dicom+json", null, TransferSyntaxes.ExplicitVRLittleEndian);
            MultipartDicomJson = new ContentType("multipart/related", "application/dicom+json", TransferSyntaxes.ExplicitVRLittleEndian);
            MultipartDicom = new ContentType("multipart/related", "application/dicom", TransferSyntaxes.ExplicitVRLittleEndian);
            MultipartDicomXml = new ContentType("multipart/related", "application/dicom+xml", TransferSyntaxes.ExplicitVRLittleEndian);
            // Octet-stream parts still get the DICOM transfer syntax, which groups them with the
            // DICOM-encoded types above rather than the image and text ones below.
            MultipartOctetStream = new ContentType("multipart/related", "application/octet-stream", TransferSyntaxes.ExplicitVRLittleEndian);
            MultipartJpeg = new ContentType("multipart/related", "image/jpeg", "");
            MultipartPng = new ContentType("multipart/related", "image/png", "");
            MultipartGif = new ContentType("multipart/related", "image/gif", "");
            MultipartHtml = new ContentType("multipart/related", "text/html", "");
            MultipartText = new ContentType("multipart/related", "text/plain", "");
        }
    }
}
