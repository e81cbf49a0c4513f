/*
 * Builds the body of a DICOMweb response as an ordered list of parts, each pairing a content type
 * with a deferred writer and, for bulk data, a location URI. Data sets enter through the public
 * constructor, through CreateFromDataSets, or through AddParts, AddFrame and AddAttribute on an
 * empty instance, and all of these append to Parts. When bulk data is requested, attributes are
 * given bulk data URIs and collected in a URI-keyed dictionary, then emitted as extra parts after
 * the metadata parts. The public constructor also sets MultiPart, ContentParameters and, for a
 * single-part body, WriteData.
 */
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace WelroVo.DicomWeb
{
    public partial class WebContent
    {
        /// <summary>
        /// Parts in output order. The internal constructor creates the list empty and the add
        /// methods append to it, so bulk data parts added last come after the metadata parts.
        /// </summary>
        private List<ContentPart> parts;

        /// <summary>
        /// Set only by the public constructor, from whether the requested main type is
        /// multipart/related. Instances made by the internal constructor keep false.
        /// </summary>
        private readonly bool multiPart;
        /// <summary>
        /// Writer for a single-part body. The end of the public constructor decides which part it
        /// comes from.
        /// </summary>
        private Action<Stream> writeData;

        private ContentType contentType;
        private readonly Dictionary<string, string> contentParameters;
        private Uri contentLocation;
        private bool isBulkData;
        internal List<ContentPart> Parts
        {
            get
            {
                return parts;
            }
            set
            {
                parts = value;
            }
        }
        /// <summary>
        /// Adds one rendered part per data set, using the selector to pick each type. Writers run
        /// only when invoked, so rendering or export happens at write time, each time into a fresh
        /// memory stream that is then copied out. An unsupported type, or a document without
        /// encapsulated data, throws partway through the loop and leaves the parts already added
        /// for earlier data sets in Parts.
        /// </summary>
        internal void AddParts(IEnumerable<DicomDataSet> dataSets, Func<DicomDataSet, ContentType> contentTypeSelector)
        {
            foreach (DicomDataSet dicomDataSet in dataSets)
            {
                ContentType contentType = contentTypeSelector(dicomDataSet);
                string mediaType = contentType.Type;
                switch (mediaType)
                {
                    case "image/gif":
                        AddPart(contentType, delegate (Stream stream)
                        {
                            MemoryStream memoryStream = new MemoryStream();
                            dicomDataSet.Export(memoryStream, "v-gif", null);
                            memoryStream.WriteTo(stream);
                        }, null, false);
                        break;
                    case "text/xml":
                    case "application/pdf":
                        // The attribute is read here, outside the writer, so a missing document
                        // fails at add time rather than when the body is written.
                        DicomAttribute document = dicomDataSet[Keyword.EncapsulatedDocument];
                        if (!document.ExistsWithValue)
                        {
                            throw new DicomException(999, "Only DICOM Encapsulated Document can be retrieved with Rendered option with Media type of application/pdf or text/xml");
                        }
                        AddPart(contentType, delegate (Stream stream)
                        {
                            byte[] data = document.Value as byte[];
                            stream.Write(data, 0, data.Length);
                        }, null, false);
                        break;
                    case "image/jpeg":
                    case "image/png":
                        AddPart(contentType, delegate (Stream stream)
                        {
                            // contentType is declared inside the loop body, so each delegate
                            // captures the type chosen for its own data set.
                            ImageFormat imageFormat = (contentType.Type == "image/jpeg") ? ImageFormat.Jpeg : ImageFormat.Png;
                            MemoryStream memoryStream = new MemoryStream();
                            ((Image)new ImageRenderer(dicomDataSet).RenderCurrentFrame()).Save(memoryStream, imageFormat);
                            memoryStream.WriteTo(stream);
                        }, null, false);
                        break;
                    case "video/mp4":
                    case "video/mpeg":
                        AddPart(contentType, delegate (Stream stream)
                        {
                            string format = (contentType.Type == "video/mpeg") ? "MPG" : "MP4";
                            MemoryStream memoryStream = new MemoryStream();
                            dicomDataSet.Export(memoryStream, format, null);
                            memoryStream.WriteTo(stream);
                        }, null, false);
                        break;
                    default:
                        throw new DicomException(999, "Media Type " + contentType.Type + " not supported for WADO Rendered");
                }
            }
        }
        /// <summary>
        /// Any selector passed as null is replaced by a default. An empty list selects null through
        /// FirstOrDefault, and a null type then takes the transcoding path when a bulk data URI
        /// selector is given.
        /// </summary>
        internal static WebContent CreateFromDataSets(IEnumerable<DicomDataSet> dataSets, Func<DicomDataSet, ContentTypeList> dataSetContentTypes, Func<bool, string, ContentTypeList> optionContentTypes, Func<ContentTypeList, ContentType> selectContentType, Func<SequencePath, string> bulkDataUriSelector)
        {
            WebContent webContent = new WebContent();
            if (dataSetContentTypes == null)
            {
                dataSetContentTypes = delegate (DicomDataSet dataSet)
                {
                    return new ContentTypeList();
                };
            }
            if (optionContentTypes == null)
            {
                optionContentTypes = delegate (bool bulkData, string syntax)
                {
                    return new ContentTypeList();
                };
            }
            if (selectContentType == null)
            {
                selectContentType = delegate (ContentTypeList list)
                {
                    return list.FirstOrDefault();
                };
            }
            // Asking with bulk data false and no syntax only tests whether the options name any
            // type at all. A non-empty list means bulk data parts are wanted, unless the main type
            // turns out to be application/dicom.
            bool addBulkData = optionContentTypes(false, null).Count > 0;
            // Only the first data set decides the main content type. With no data sets, the
            // selector receives null.
            ContentType contentType = selectContentType(dataSetContentTypes(dataSets.FirstOrDefault()));
            // Type for bulk data. It is used below both to decide whether data sets are re-encoded
            // and as the fallback transfer syntax.
            ContentType optionsContentType = selectContentType(optionContentTypes(true, null));
            bool transcode;
            // Multipart DICOM keeps the data sets as they are, with bulk data inline. Otherwise a
            // bulk data URI selector makes each data set be rewritten so that bulk data URIs can be
            // attached.
            if (contentType == null)
            {
                transcode = bulkDataUriSelector != null;
            }
            else if (contentType.Type == ContentTypes.MultipartDicom.SubType)
            {
                transcode = false;
            }
            else
            {
                transcode = bulkDataUriSelector != null;
            }
            // Filled only on the transcode path, so without transcoding the bulk data loop at the
            // end has nothing to add.
            Dictionary<string, DicomAttribute> bulkDataByUri = new Dictionary<string, DicomAttribute>();
            DicomDataSetCollection collection = new DicomDataSetCollection();
            if (!transcode)
            {
                collection.Add(dataSets);
            }
            else
            {
                foreach (DicomDataSet current in dataSets)
                {
                    DicomDataSet target;
                    string transferSyntax;
                    // Bulk data alone (octet-stream) needs no re-encoded copy: AddAttribute below
                    // re-encodes encapsulated pixel data itself and writes other values as they are.
                    if (optionsContentType != null && contentType?.Type != ContentTypes.MultipartOctetStream.SubType)
                    {
                        target = new DicomDataSet();
                        // The main type's transfer syntax wins. The options type's syntax is used
                        // only when there is no main type.
                        transferSyntax = contentType?.TransferSyntax ?? optionsContentType.TransferSyntax;
                        // Writing and reading back through a memory stream yields a separate copy
                        // in the new syntax, so the bulk data URIs set below do not touch the
                        // caller's data set.
                        MemoryStream memoryStream = new MemoryStream();
                        current.Write(memoryStream, transferSyntax);
                        memoryStream.Position = 0L;
                        target.Read(memoryStream);
                    }
                    else
                    {
                        // Without an options type, or for bulk data alone, the caller's data set
                        // is modified in place, because the bulk data URIs are set on its attributes.
                        target = current;
                        transferSyntax = current.OriginalTS;
                    }
                    ((Collection<DicomDataSet>)collection).Add(target);
                    target.ForEachAttribute(delegate (SequencePath path)
                    {
                        // A null URI leaves the attribute without a bulk data URI and out of the
                        // bulk data parts.
                        string uri = bulkDataUriSelector(path);
                        if (uri == null)
                        {
                            return;
                        }
                        path.TargetAttribute.BulkDataUri = uri;
                        // Multi-frame encapsulated non-video pixel data gets one entry per frame,
                        // all pointing at the same attribute. For example, uri U with three frames
                        // gives keys U/frames/1, U/frames/2 and U/frames/3, and AddAttribute later
                        // parses the number back out. Single-frame, native or video pixel data is
                        // keyed by the bare URI.
                        if (path.TargetAttribute.KeywordCode == Keyword.PixelData && Utils.IsEncapsulated(transferSyntax) && !DicomMediaUtilities.IsVideoTransferSyntax(transferSyntax) && target.FrameCount > 1)
                        {
                            for (int i = 1; i <= target.FrameCount; i++)
                            {
                                bulkDataByUri[uri + "/frames/" + i.ToString()] = path.TargetAttribute;
                            }
                            return;
                        }
                        // The indexer overwrites, so a URI returned for two attributes keeps only
                        // the last one.
                        bulkDataByUri[uri] = path.TargetAttribute;
                    });
                }
            }
            if (contentType != null)
            {
                string mediaType = contentType.Type;
                // Types other than these three add no metadata parts; only bulk data parts, if
                // any, follow.
                switch (mediaType)
                {
                    case "application/dicom+json":
                        // JSON puts every data set of the collection into one part.
                        webContent.AddPart(contentType, delegate (Stream stream)
                        {
                            collection.WriteJson(stream);
                        }, null, false);
                        break;
                    case "application/dicom+xml":
                        foreach (DicomDataSet dataSet in collection)
                        {
                            // XML gets one part per data set, each with the type selected for that
                            // data set rather than the main type.
                            webContent.AddPart(selectContentType(dataSetContentTypes(dataSet)), delegate (Stream stream)
                            {
                                dataSet.WriteXml(stream);
                            }, null, false);
                        }
                        break;
                    case "application/dicom":
                        // Bulk data stays inside the DICOM stream, so no separate bulk data parts
                        // are added for this type.
                        addBulkData = false;
                        foreach (DicomDataSet dataSet in collection)
                        {
                            ContentType partType = selectContentType(dataSetContentTypes(dataSet));
                            webContent.AddPart(partType, delegate (Stream stream)
                            {
                                // Each part is written in the transfer syntax of the type selected
                                // for its own data set.
                                dataSet.Write(stream, partType.TransferSyntax);
                            }, null, false);
                        }
                        break;
                }
            }
            if (addBulkData)
            {
                foreach (KeyValuePair<string, DicomAttribute> item in bulkDataByUri)
                {
                    // Each entry asks the options for a bulk data type carrying the options'
                    // syntax, and a null result makes AddAttribute skip it. Frame numbers in keys
                    // are honoured, since ignoreFrameInUri is false.
                    webContent.AddAttribute(item.Value, item.Key, selectContentType(optionContentTypes(true, optionsContentType?.TransferSyntax)), false);
                }
            }
            return webContent;
        }
        /// <summary>
        /// Adds one frame's already encoded bytes as a part located at the frame URI the data set
        /// builds. The writer rewinds data before copying, so the stream must stay open until
        /// written, and each call emits the whole stream.
        /// </summary>
        internal void AddFrame(DicomDataSet dataSet, int frame, Stream data, string mediaType)
        {
            ContentType contentType = ContentType.Parse(mediaType);
            AddPart(contentType, delegate (Stream stream)
            {
                data.Position = 0L;
                data.CopyTo(stream);
            }, dataSet.BuildFrameUri(dataSet.FrameCount, frame), false);
        }
        /// <summary>
        /// Adds a bulk data part for one attribute under the given URI, which must be absolute
        /// because new Uri(string) throws for a relative one. Nothing is added when there is no
        /// content type or the pixel data attribute holds no pixels. Non-pixel attributes, and
        /// pixel data in a native target syntax, are written as their raw bytes.
        /// </summary>
        internal void AddAttribute(DicomAttribute attribute, string uri, ContentType contentType, bool ignoreFrameInUri)
        {
            if (contentType == null)
            {
                return;
            }
            if (attribute.KeywordCode == Keyword.PixelData && attribute.pixels == null)
            {
                return;
            }
            if (attribute.KeywordCode != Keyword.PixelData || !Utils.IsEncapsulated(contentType.TransferSyntax))
            {
                AddPart(contentType, delegate (Stream stream)
                {
                    byte[] data = attribute.ByteArrayData;
                    stream.Write(data, 0, data.Length);
                }, new Uri(uri), true);
                return;
            }
            // Encapsulated pixel data comes from re-encoding the whole parent data set into the
            // target syntax now, at add time, and reading it back. This is repeated for every
            // frame URI of the same attribute.
            var dicomDataSet = new DicomDataSet();
            using (var s = new MemoryStream())
            {
                attribute.ParentDataSet.Write(s, contentType.TransferSyntax);
                s.Position = 0;
                dicomDataSet.Read(s);
            }
            var pixels = (object)dicomDataSet.Pixels as EncapsulatedFrameWriter;
            var frame = 1;
            // The frame number is the text after the first "/frames/", which is 8 characters long,
            // so ".../frames/3" gives frame 3. A non-numeric suffix makes int.Parse throw. With
            // ignoreFrameInUri set, or without that segment, frame 1 is used.
            if (uri.Contains("/frames/") && !ignoreFrameInUri)
            {
                frame = int.Parse(uri.Substring(uri.IndexOf("/frames/") + 8));
            }
            AddPart(contentType, delegate (Stream stream)
            {

                // The fragment is taken, when the part is written, from the re-encoded copy made
                // above.
                var ms = pixels.GetFragmentStream(frame, dicomDataSet);
                ms.Position = 0;
                ms.CopyTo(stream);

            }, new Uri(uri), true);
        }
        private void AddPart(ContentType contentType, Action<Stream> writer, Uri location = null, bool isBulkData = false)
        {
            Parts.Add(new ContentPart(contentType, writer, location, isBulkData));
        }
        /// <summary>
        /// Builds all parts for the requested content type in one go. When a URI function is given
        /// and the sub type is not application/dicom, bulk data URIs are assigned first, and each
        /// non-null URI is remembered with its attribute. With a multipart/related main type, the
        /// sub type selects the parts and is also recorded as the type parameter; otherwise the
        /// main type selects them.
        /// </summary>
        public WebContent(DicomDataSetCollection DataSets, ContentType Content, string TransferSyntax, bool MakeBulkData, Func<SequencePath, Uri> GetBulkDataUri) : this()
        {
            ContentType = Content;

            var bulkDataItems = new Dictionary<Uri, DicomAttribute>();
            if (Content.SubType != "application/dicom")
            {
                if (GetBulkDataUri != null)
                {
                    foreach (DicomDataSet dataSet in DataSets)
                    {
                        // The callback records each non-null URI with its attribute and returns it
                        // unchanged to SetBulkDataUris, which works on the caller's data sets
                        // directly.
                        BulkDataUriSetter.SetBulkDataUris(dataSet, delegate (SequencePath path)
                        {
                            Uri uri = GetBulkDataUri(path);
                            if (uri != null)
                            {
                                bulkDataItems[uri] = path.TargetAttribute;
                            }
                            return uri;
                        });
                    }
                }
            }
            multiPart = this.ContentType.MainType == "multipart/related";
            string mediaType = MultiPart ? Content.SubType : Content.MainType;
            if (MultiPart)
            {
                this.ContentType.MainType = "multipart/related";
                ContentParameters.Add("type", Content.SubType);
            }
            switch (mediaType)
            {
                case "application/dicom":
                    foreach (DicomDataSet dataSet in DataSets)
                    {
                        // WriteData is assigned inside the expression, so it ends up holding the
                        // last part's writer until the end of the constructor.
                        Parts.Add(new ContentPart(ContentTypes.MultipartDicom, WriteData = delegate (Stream stream)
                        {
                            // TransferSyntax is the constructor argument shared by all parts, not
                            // taken from the content type.
                            dataSet.Write(stream, TransferSyntax);
                        }, null, false));
                    }
                    break;
                case "application/dicom+xml":
                    foreach (DicomDataSet dataSet in DataSets)
                    {
                        Parts.Add(new ContentPart(ContentTypes.MultipartDicomXml, WriteData = delegate (Stream stream)
                        {
                            dataSet.WriteXml(stream);
                        }, null, false));
                    }
                    break;
                case "application/octet-stream":
                    // No metadata part: the body consists only of the bulk data parts added below,
                    // if MakeBulkData is set.
                    break;
                case "application/json":
                    ContentPart jsonPart;
                    if (MultiPart)
                    {
                        jsonPart = new ContentPart(ContentTypes.DicomJson, delegate (Stream stream)
                        {
                            DataSets.WriteJson(stream);
                        }, null, false);
                        Parts.Add(jsonPart);
                    }
                    else
                    {
                        // In the single-part case no part has been added yet, so it is created here.
                        jsonPart = new ContentPart(ContentTypes.DicomJson, delegate (Stream stream)
                        {
                            DataSets.WriteJson(stream);
                        }, null, false);
                        Parts.Add(jsonPart);
                    }
                    // The part's content type then has its sub type set to the requested media
                    // type.
                    jsonPart.GetContentType().SubType = mediaType;
                    break;
                case "image/gif":
                    foreach (DicomDataSet dataSet in DataSets)
                    {
                        // GIF, JPEG and PNG images are produced now, during construction. The
                        // writer only copies the buffer, and WriteTo writes the whole buffer
                        // whatever its position, so the part can be written more than once.
                        MemoryStream memoryStream = new MemoryStream();
                        dataSet.Export(memoryStream, ImageFormat.Gif, 100);
                        Parts.Add(new ContentPart(ContentTypes.MultipartGif, WriteData = delegate (Stream stream)
                        {
                            memoryStream.WriteTo(stream);
                        }, null, false));
                    }
                    break;
                case "image/jpeg":
                case "image/png":
                    foreach (DicomDataSet dataSet in DataSets)
                    {
                        ImageFormat imgFormat = mediaType == "image/jpeg" ? ImageFormat.Jpeg : ImageFormat.Png;
                        ImageRenderer renderer = new ImageRenderer(dataSet);
                        MemoryStream memoryStream = new MemoryStream();
                        ((Image)renderer.RenderCurrentFrame()).Save(memoryStream, imgFormat);
                        Parts.Add(new ContentPart(mediaType == "image/jpeg" ? ContentTypes.MultipartJpeg : ContentTypes.MultipartPng, WriteData = delegate (Stream stream)
                        {
                            memoryStream.WriteTo(stream);
                        }, null, false));
                    }
                    break;
                default:
                    throw new DicomException(999, "Unknown Media Type - " + mediaType);
            }
            // Bulk data parts follow the metadata parts, one per recorded URI, each written as the
            // attribute's raw bytes and marked as bulk data at that location. Nothing is added
            // when no URIs were recorded, that is for an application/dicom sub type or without a
            // URI function.
            if (MakeBulkData)
            {
                foreach (KeyValuePair<Uri, DicomAttribute> item in bulkDataItems)
                {
                    ContentPart part = new ContentPart(ContentTypes.MultipartOctetStream, delegate (Stream stream)
                    {
                        byte[] data = item.Value.ByteArrayData;
                        stream.Write(data, 0, data.Length);
                    }, null, false);
                    part.SetLocation(item.Key);
                    part.SetIsBulkData(true);
                    Parts.Add(part);
                }
            }
            // A single-part body is written through WriteData, so it is pointed at the first part.
            // With multipart, WriteData keeps whatever the switch last assigned.
            if (!MultiPart && Parts.Count > 0)
            {
                WriteData = Parts[0].GetWriter();
            }
        }
        /// <summary>
        /// Starts with no parts and no parameters. MultiPart stays false and ContentType stays
        /// null.
        /// </summary>
        internal WebContent()
        {
            Parts = new List<ContentPart>();
            contentParameters = new Dictionary<string, string>();
        }
        public bool MultiPart
        {
            get
            {
                return multiPart;
            }
        }
        public Action<Stream> WriteData
        {
            get
            {
                return writeData;
            }
            private set
            {
                writeData = value;
            }
        }
        public ContentType ContentType
        {
            get
            {
                return contentType;
            }
            private set
            {
                contentType = value;
            }
        }
        /// <summary>
        /// The public constructor fills this with the type parameter for multipart/related bodies.
        /// </summary>
        public Dictionary<string, string> ContentParameters
        {
            get
            {
                return contentParameters;
            }
        }
        public Uri ContentLocation
        {
            get
            {
                return contentLocation;
            }
            set
            {
                contentLocation = value;
            }
        }
        public bool IsBulkData
        {
            get
            {
                return isBulkData;
            }
            set
            {
                isBulkData = value;
            }
        }
    }
}
