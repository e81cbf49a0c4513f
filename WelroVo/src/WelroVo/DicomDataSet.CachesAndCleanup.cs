namespace WelroVo
{
    using WelroVo.Enums;
    using Newtonsoft.Json;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using WelroVo.Validation;

    /// <summary>
    /// Dicom Dataset
    /// </summary>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        #region Public Members

        /// <summary>
        /// Raw Pixels Decompressed to just display. No additional processing.
        /// </summary>
        public Array RawPixels
        {
            get
            {
                return Pixels.ReadAllFrames(this);
            }
            set
            {
                // The new pixel attribute is always written as uncompressed implicit little
                // endian, whatever the transfer syntax of the source data.
                Add(new DicomAttribute(this, global::FrameReader.CreateFromSource(value, UIDs.TransferSyntaxes.ImplicitVRLittleEndian, this, false))); // All Uncompressed Pixels are Little Endian...
                // Planes is read after the new pixels are added, so it reflects the data just
                // assigned.
                if (Planes == 3)
                {
                    Add(Keyword.PhotometricInterpretation, "RGB");
                }
            }
        }

        /// <summary>
        /// Pixel Data Stream
        /// </summary>
        /// <returns></returns>
        public Stream GetPixelStream(int Frame)
        {
            try
            {

                // Only fragment-based pixel data yields a stream. For every other pixel source,
                // and on any error, the result is null.
                if (Pixels is FragmentCodec)
                {
                    return (Pixels as FragmentCodec).GetFragmentStream(Frame, this);
                }               
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so callers must check for null.
                DicomLogger.LogMessage(null, LogLevel.ERROR, $"Error getting pixel stream- {e.Message}");
            }

            return null;
        }


        /// <summary>
        /// List of value overrides
        /// </summary>
        public Dictionary<String, Object> Overrides
        {
            get
            {
                return overrideValues;
            }
            set
            {
                overrideValues = value;
            }
        }

        /// <summary>
        /// Used for cloning purposes.
        /// Populates the destinations DICOM Data Set elements
        /// with the sources Data Set elements 
        /// </summary>
        /// <param name="source">The Data Set to clone</param>
        protected void CopyFrom(DicomDataSet source)
        {
            // The attributes are added item by item, so the clone holds its own collection.
            foreach (DicomAttribute da in source)
            {
                Add(da);
            }
            SetTransferSyntax(source.cacheKey);
        }

        #endregion

        #region Internal DataSet Utility

        internal Color GetColourFromAttributes(Keyword CIELab, Keyword RGB, Keyword Grayscale, Color Default)
        {
            UInt16 r, g, b;
            // The priority order is CIELab, then RGB, then grayscale, and the first attribute with
            // a value wins. Default is returned only when none has a value.
            if (this[CIELab].ExistsWithValue)
            {
                UInt16[] LAB = this[CIELab].GetUShortValues();
                var LAB1 = DicomMediaUtilities.CreateSingleArray(LAB.Length);

                // L is stored scaled so 65535 maps to 100; for example 32767 gives about 50.0.
                LAB1[0] = LAB[0] / 655.35f;
                // a and b are centred on 32896 and scaled to roughly -128..+127; 32896 gives 0 and
                // 65535 gives about 127.
                LAB1[1] = ((LAB[1] - 32896) * 128f) / 32896f;
                LAB1[2] = ((LAB[2] - 32896) * 128f) / 32896f;

                var rgb = DicomGlobal.ColourConverter.CIELabToRGB(LAB1);
                // The converter's output is truncated to UInt16 here and divided by 256 below, so
                // it is read as a 16-bit range.
                r = (UInt16)rgb[0];
                g = (UInt16)rgb[1];
                b = (UInt16)rgb[2];
            }
            else if (this[RGB].ExistsWithValue)
            {
                // At least three values are required; a shorter RGB attribute throws an index
                // exception rather than falling back to Default.
                UInt16[] values = this[RGB].GetUShortValues();
                r = values[0];
                g = values[1];
                b = values[2];
            }
            else if (this[Grayscale].ExistsWithValue)
            {
                // A grayscale value fills all three channels, giving a neutral colour.
                r = g = b = this[Grayscale].GetFirstUInt16();
            }
            else
            {
                return Default;
            }
            // Every source is treated as 16-bit and reduced to 8 bits by integer division; for
            // example 0xFFFF gives 255 and 0x00FF gives 0. The colour is always fully opaque.
            return Color.FromArgb(Byte.MaxValue, (byte)(r / 256), (byte)(g / 256), (byte)(b / 256));
        }
        #endregion

        #region Internal Functions

        internal String InternalID { get { return "#" + identityNumber.ToString() + "#"; } }
        
        internal void ApplyPhotometricDefaults(bool Monochrome)
        {
            if (Monochrome)
            {
                Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
                Add(Keyword.SamplesPerPixel, 1);
            }
            else
            {
                Add(Keyword.PhotometricInterpretation, "RGB");
                Add(Keyword.SamplesPerPixel, 3);
                // Colour defaults use interleaved samples, with planar configuration 0.
                SetPlanarConfiguration(0); // Also Add Planar Config...
            }
        }
        #endregion

        #region Public Functions

        #region Disposal Routines

        /// <summary>
        /// Dispose of the DICOM Data Set
        /// </summary>
        public virtual void Dispose()
        {
            try
            {
                // Pixels are released before the file stream is closed and the caches are cleared.
                // Any exception is logged, and the remaining steps in the block are skipped.
                if (Pixels != null)
                {
                    Pixels.Dispose();
                }

                if (fileStream != null)
                {
                    fileStream.Close();
                }
                if (fileStream != null)
                {
                    fileStream.Dispose();
                }
                ClearCaches();

                attributes.Clear();
            }
            catch (Exception ex)
            {
                DicomLogger.LogExceptionChain(null, ex, "Error disposing DicomDataSet"); 
            }
        }
        #endregion

        #region Private Tags in use
            /// <summary>
        /// Remove Private Attributes
        /// </summary>
        public void RemovePrivateAttributes(bool deep = false)
        {
            // Deep Recursion
            lock (syncRoot)
            {
                // The loop runs backwards, so removing the current attribute does not shift the
                // indexes still to be visited.
                for (var i = Count-1; i >=0; i--)
                {
                    DicomAttribute da = this[i];
                    // With deep set, public SQ attributes are descended into and their items
                    // cleaned; a private sequence is removed with its items.
                    if (deep == true && da.VR2 == 0x5351 && !da.IsPrivate) // SQ
                    {
                        var sequenceItems = da.Value as DicomDataSetCollection;
                        if (sequenceItems != null)
                        {
                            using (var li = sequenceItems.GetEnumerator())
                            {
                                while (li.MoveNext())
                                {
                                    li.Current.RemovePrivateAttributes(true);
                                }
                            }
                        }
                    } else
                    {
                        if (da.IsPrivate)
                        {
                            Remove(da._Group, da._Element);
                        }
                    }
                }

                return;
            }
        }
        #endregion

        #region Private Tags in use

        internal void RemoveMatchingAttributes(bool PreservePrivateCodingSchemes)
        {
            var filter = new FilterState();
            filter.IncludeAll = PreservePrivateCodingSchemes;
            filter.Source = this;
            // The matches are collected into a list before any removal, so the dataset is not
            // changed while it is being enumerated.
            var includeItems = this
                               .Where(filter.IsOverlayElement)
                               .Select(FrameFunctionCache.Instance.GetKeyword)
                               .ToList();
            foreach (var include in includeItems)
            {
                Remove(include);
            }
        }
        #endregion

        public void Clear()
        {
            attributes.Clear();
        }


        public ValidationOptions ValidationOptions
        {
            get
            {
                return defaultValidationOptions;
            }
            set
            {
                defaultValidationOptions = value;
            }
        }

        /// <summary>
        /// Mode for caching large attributes. Changing this value does not clear current cache.
        /// </summary>
        public CacheTypes CacheMode
        {
            get { return cacheMode; }
            set
            {
                DicomLogger.LogMessage(null, LogLevel.DEBUG, Identifer + "CacheMode = " + value.ToString());
                cacheMode = value;
            }
        }

        /// <summary>
        /// Convenience Method. Clears all caches in all attributes of this dataset,
        /// regardless of what this.CacheMode is set at.
        /// </summary>
        public void ClearCaches()
        {
            ClearCaches(CacheTypes.All);
        }

        /// <summary>
        /// Clears the caches in all attributes of this dataset, regardless of what this.CacheMode is set at.
        /// 
        /// </summary>
        public void ClearCaches(CacheTypes Types)
        {
            // The only cache released here is pixel data, and it is released when either the
            // PixelData or the CompressedData flag is set.
            if (this != null)
            {
                if (Pixels != null && (Types.HasFlag(CacheTypes.PixelData) || Types.HasFlag(CacheTypes.CompressedData)))
                {
                    ReleasePixelData();
                }
            }
        }

        /// <summary>
        /// Get the size of the data cached by this dataset.
        /// This should not affect the cache size at all.
        /// </summary>
        /// <param name="cacheType">Cache types to include in the count</param>
        public long GetCacheSize(CacheTypes cacheType)
        {
            long size = 0;
            // Each pixel-source type is measured its own way. Stream caches sum their streams, and
            // an absent stream list counts as zero.
            if (Pixels != null && (cacheType.HasFlag(CacheTypes.PixelData) || cacheType.HasFlag(CacheTypes.CompressedData)))
            {
                var streamCache = Pixels as StreamCache;
                if (streamCache != null)
                {
                    if (streamCache.Streams != null)
                    {
                        // The two stream-cache types use different per-stream measures,
                        // GetStreamLength here and GetStreamSize below.
                        size += streamCache.Streams.Sum(FrameFunctionCache.Instance.GetStreamLength);
                    }
                }
                else
                {
                    var frameCache = Pixels as StreamFrameCache;
                    if (frameCache != null)
                    {
                        if (frameCache.Streams != null)
                        {
                            size += frameCache.Streams.Sum(FrameFunctionCache.Instance.GetStreamSize);
                        }
                    }
                    else
                    {
                        size += Pixels.GetCachedSize();
                    }
                }
            }
            return size;
        }

        #endregion

        internal static DicomDataSet CreateDefault()
        {
            return new DicomDataSet(ValidationOptions.None);
        }

    };
}
