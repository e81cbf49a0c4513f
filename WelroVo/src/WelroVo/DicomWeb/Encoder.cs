using System;
using System.Runtime.CompilerServices;
using System.Text;
using WelroVo.Enums;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// Encoding class containing attributes to control generation of JSON and XML bulk data Uris
    /// </summary>
    internal class Encoder
    {
        private string _baseUri;
        private int _bulkDataThreshold;

        /// <summary>
        /// Object constructor
        /// </summary>
        /// <param name="BaseUri">
        /// The base uri to prepend to the bulk data Uri
        /// </param>
        /// <param name="BulkDataThreshold">
        /// The size of element below which no replacement by Uri should take place
        /// </param>

        public Encoder(string BaseUri, int BulkDataThreshold)
        {
            this.BaseUri = BaseUri;
            this.BulkDataThreshold = BulkDataThreshold;
        }

        /// <summary>
        /// Get/set the base uri to prepend to the bulk data Uri
        /// </summary>

        public string BaseUri
        {
            get {return _baseUri; }
            set {_baseUri = value; }
        }

        /// <summary>
        /// Get/set the size of element below which no replacement by Uri should take place
        /// </summary>

        public int BulkDataThreshold
        {
            get {return _bulkDataThreshold; }
            set {_bulkDataThreshold = value; }
        }

        /// <summary>
        /// Provides the location of a dataset attribute formatted as a bulk data Uri containing a base Uri, study, series, instance and attribute UIDS
        /// </summary>
        /// <param name="path">
        /// The path of the attribute within the dataset
        /// </param>
        /// <returns>
        /// Uri as a string
        /// </returns>

        public virtual string ReplaceBulkDataByExternalUri(SequencePath path)
        {
            // Pixel data is always replaced by a link, whatever its size. Any other attribute is
            // replaced only when its raw data is strictly longer than BulkDataThreshold, so a
            // value exactly at the threshold stays inline. An attribute with null RawData is never
            // replaced.
            if(path.TargetAttribute.KeywordCode == Keyword.PixelData ||
                (path.TargetAttribute.RawData != null && path.TargetAttribute.RawData.Length > BulkDataThreshold))
                return BaseUri + path.Format("/{1}/{2}/{3}", "/{0:X8}/{1}", "/{0:X8}");

            // A null return means the attribute stays inline instead of being replaced by a link.
            return null;
        }

    }
}
