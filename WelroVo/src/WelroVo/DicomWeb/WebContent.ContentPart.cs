/*
 * Holds one body part of a web response: its content type, a writer delegate that puts the bytes
 * into a given stream when called, an optional location URI and a flag marking it as bulk data.
 * The type and writer are fixed at construction. The location and the flag can still be changed
 * afterwards, as WebContent does when it builds bulk data parts.
 */
using System;
using System.IO;

namespace WelroVo.DicomWeb
{
    public partial class WebContent
    {
        internal class ContentPart
        {
            /// <summary>
            /// Nothing is written until a caller invokes this delegate, so any state it captures
            /// must stay usable until then.
            /// </summary>
            private Action<Stream> writer;
            private ContentType contentType;
            private Uri location;
            private bool isBulkData;
            public ContentPart(ContentType contentType, Action<Stream> writer, Uri location = null, bool isBulkData = false)
            {
                SetContentType(contentType);
                SetWriter(writer);
                SetLocation(location);
                SetIsBulkData(isBulkData);
            }
            public Action<Stream> GetWriter()
            {
                return writer;
            }
            private void SetWriter(Action<Stream> value)
            {
                writer = value;
            }
            public ContentType GetContentType()
            {
                return contentType;
            }
            private void SetContentType(ContentType value)
            {
                contentType = value;
            }
            public Uri GetLocation()
            {
                return location;
            }
            public void SetLocation(Uri value)
            {
                location = value;
            }
            public bool GetIsBulkData()
            {
                return isBulkData;
            }
            public void SetIsBulkData(bool value)
            {
                isBulkData = value;
            }
        }
    }
}
