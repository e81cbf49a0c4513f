using WelroVo.DicomWeb;

namespace WelroVo
{
    internal static class ContentTypes
    {
        public static readonly ContentType DicomJson;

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
            DicomJson = new ContentType("application/dicom+json", null, "1.2.840.10008.1.2.1");
            MultipartDicomJson = new ContentType("multipart/related", "application/dicom+json", "1.2.840.10008.1.2.1");
            MultipartDicom = new ContentType("multipart/related", "application/dicom", "1.2.840.10008.1.2.1");
            MultipartDicomXml = new ContentType("multipart/related", "application/dicom+xml", "1.2.840.10008.1.2.1");
            MultipartOctetStream = new ContentType("multipart/related", "application/octet-stream", "1.2.840.10008.1.2.1");
            MultipartJpeg = new ContentType("multipart/related", "image/jpeg", "");
            MultipartPng = new ContentType("multipart/related", "image/png", "");
            MultipartGif = new ContentType("multipart/related", "image/gif", "");
            MultipartHtml = new ContentType("multipart/related", "text/html", "");
            MultipartText = new ContentType("multipart/related", "text/plain", "");
        }
    }
}
