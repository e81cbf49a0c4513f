using System;
using System.Collections;
using System.Collections.Generic;
using WelroVo.UIDs;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using WelroVo.Enums;
using WelroVo.Codecs;
using WelroVo.Internal;
using WelroVo;
using System.Xml.Serialization;
namespace WelroVo {
    /// <summary>
    /// Image property container.
    /// </summary>
    /// <remarks>
    /// An attribute set that holds elements of type <see cref="WelroVo.DicomAttribute"/>. <see cref="DicomAttribute"/>s are addressed by their order of 
    /// appearance, their group and element numbers or their <see cref="WelroVo.Enums.Keyword">Keyword</see>. The set can be written to a file, 
    /// a stream or a byte array.
    /// </remarks>

    public partial class DicomDataSet : IDisposable, IEnumerable<DicomAttribute> {

        internal FrameReader Pixels { get {
                DicomAttribute x;
                x = this.GetAttributeByKeyword(Keyword.PixelData);
                // Pixel data that is present takes priority. The JPIP provider route is used only
                // when there is no pixel data, the original syntax is JPIP and a provider URL is
                // set.
                if (x.ExistsWithValue)
                {
                    return x.pixels;
                }
                // During shutdown the handler already built is returned as it stands, which may be
                // null, and no new handler is created.
                if (DicomGlobal.shutdownRequested) {
                    return pixelDataHandler;
                }
                if (!DicomMediaUtilities.IsJpipSyntax(OriginalTS)) {
                    return null;
                }
                if (!this.GetAttributeByKeyword(Keyword.PixelDataProviderURL).ExistsWithValue) {
                    return null;
                }
                // The JPIP handler is created once and reused, so every caller sees the same frame
                // source for this dataset.
                if (pixelDataHandler == null) {
                    pixelDataHandler = new DecompressingFrameSource(this);
                }
                return pixelDataHandler;
        }}

        internal IDecompressor GetDecompressor(string transferSyntax, int frame, bool strict)
        {
            // When the pixel source carries its own frame context, the decompressor is taken from
            // that context's dataset, so its cache and lock are the ones used, not this dataset's.
            if (Pixels is FrameReader.IFrameContextProvider)
            {
                return (Pixels as FrameReader.IFrameContextProvider).GetContext().DataSet.GetDecompressor(transferSyntax, frame, strict);
            }
            // Reserved transfer syntax names share one decompressor for the whole dataset, held in
            // slot 0; otherwise each frame gets its own slot. A frame of 0 here is treated as
            // frame 1, so it uses slot 0.
            int index = DicomMediaUtilities.IsReservedName(transferSyntax) ? 1 : (frame == 0 ? 1 : frame);
            // The cache array is created on first use and filled inside the lock, so two threads
            // asking for the same frame get one shared decompressor. The array is sized from
            // FrameCount at that moment and is not resized afterwards.
            lock (syncRoot)
            {
                if (decompressors == null)
                {
                    decompressors = new IDecompressor[FrameCount];
                }
                // Frame 0 is mapped to frame 1 only for the fragment lookup below; the cache index
                // was fixed above and is not changed by this.
                if (frame == 0)
                {
                    frame = 1;
                }
                if (decompressors[index - 1] != null)
                {
                    return decompressors[index - 1];
                }
                FragmentCodec fragments = Pixels as FragmentCodec;
                Stream stream = null;
                if (fragments != null)
                {
                    stream = fragments.GetFragmentStream(frame, this);
                }
                IDecompressor decompressor;
                // A fragment stream whose length equals one uncompressed frame is treated as
                // already native, so it is handed to NativeFrameCodec instead of the codec for the
                // stated transfer syntax. The stream must be seekable for Length to be read.
                if (stream != null && stream.CanSeek && stream.Length == NativeFrameLength)
                {
                    decompressor = new NativeFrameCodec();
                }
                else
                {
                    decompressor = CodecGlobal.GetDecompressor(CodecOperation.Decompress, transferSyntax, strict, stream, this, index);
                }
                VideoCodec video = decompressor as VideoCodec;
                if (video != null)
                {
                    int count = video.CalculatedFrameCount();
                    if (count != FrameCountCache)
                    {
                        DicomLogger.LogMessage(null, LogLevel.WARNING, string.Format("Codec frame count ({0}) doesn't match stated frame count ({1})", count, FrameCountCache));
                    }
                    // The cached frame count only ever grows to match the codec; a smaller codec
                    // count is logged above but leaves the stated count in place.
                    if (count > FrameCountCache)
                    {
                        FrameCountCache = count;
                    }
                }
                // A decompressor is cached when pixel data is delayed, or when codec discarding is
                // not switched on and caching is not disabled. In that case its fragment stream
                // stays open for later frames.
                if (DelayedPixelData || (DicomGlobal.GetRegWord("DiscardCodecs", 0) <= 0 && CacheMode != CacheTypes.None))
                {
                    decompressors[index - 1] = decompressor;
                    return decompressors[index - 1];
                }
                // An uncached decompressor gets its fragment stream closed here, before the
                // decompressor is returned to the caller.
                if (stream != null)
                {
                    stream.Close();
                }
                return decompressor;
            }
        }

        /// <summary>
        /// Gets the value of the attribute referenced by its Group and Element.
        /// </summary>
        /// <param name="group">Group number</param>
        /// <param name="element">Element number</param>
        /// <returns>The value of the attribute.</returns>
        public object Value(int group, int element)
        {
            // Values are read in the context of this dataset.
            return GetAttribute((ushort)group, (ushort)element).ValueInContext(this);
        }

        /// <summary>
        /// Gets the value of the attribute referenced by its keyword.
        /// </summary>
        /// <param name="Keyword">The DICOM Keyword from the enum Keyword</param>
        /// <returns>The value of the attribute.</returns>
        public object Value(Keyword Keyword)
        {
            uint x;
            uint y;
            // The keyword's enum value packs the group into the high 16 bits and the element into
            // the low 16 bits. For example, 0x00100010 gives group 0x0010 and element 0x0010.
            x = (uint)Keyword >> 16;
            y = ((uint)Keyword << 16) >> 16;
            return GetAttribute((ushort)x, (ushort)y).ValueInContext(this);
        }


        /// <summary>
        /// Gets the value of the attribute referenced by its keyword as a string.
        /// </summary>
        /// <param name="Keyword">The name of a DICOM Keyword from the enum &lt;see cref="WelroVo.Enums.Keyword" /&gt;</param>
        /// <returns>The value of the attribute.</returns>
        public object Value(string Keyword)
        {
            Keyword key;
            // The keyword name is parsed without regard to case. An unknown name throws from
            // Enum.Parse instead of returning the empty attribute.
            key = (Keyword)Enum.Parse(typeof(Keyword), Keyword, true);
            return this.Value(key);
        }

        /// <summary>
        /// Gets <see cref="WelroVo.DicomAttribute"/>
        /// </summary>
        /// <param name="index">Index position in attribute set.</param>
        /// <returns><see cref="WelroVo.DicomAttribute"/></returns>
        /// <remarks>
        /// Allows access to <see cref="WelroVo.DicomAttribute">attributes</see> through their order in the set.
        /// </remarks>
        public DicomAttribute this[int index] {
            get {
                // The index follows the sorted key order of the attribute collection, which is tag
                // order rather than insertion order.
                return attributes.Values[index];
            }
        }

        /// <summary>
        /// Access collection via the attributes <see cref="Keyword"/>.
        /// </summary>
        /// <param name="Keyword"><see cref="Keyword"/> value</param>
        /// <returns><see cref="DicomAttribute"/></returns>
        /// <remarks>
        /// Allows access to <see cref="WelroVo.DicomAttribute">attributes</see> through their DICOM-standard <see cref="Keyword">keyword</see>
        /// e.g. PatientName matches (0010:0010).
        /// </remarks>
        public DicomAttribute this[Keyword Keyword] {
            get {
                uint _GroupNo;
                uint _ElementNo;
                _GroupNo = (uint)Keyword >> 16;
                _ElementNo = ((uint)Keyword << 16) >> 16;
                return this[(int)_GroupNo, (int)_ElementNo];
            }
        }

        /// <summary>
        /// Access collection via the attributes <see cref="Keyword"/> as a string.
        /// </summary>
        /// <param name="Keyword"><see cref="Keyword"/> name</param>
        /// <returns><see cref="DicomAttribute"/></returns>
        /// <remarks>
        /// Allows access to <see cref="WelroVo.DicomAttribute">attributes</see> through their DICOM-standard <see cref="Keyword">keyword</see>
        /// e.g. PatientName matches (0010:0010).
        /// </remarks>
        public DicomAttribute this[string Keyword] {
            get {
                Keyword c;
                c = (Keyword)Enum.Parse(typeof(Keyword), Keyword, true);
                return this[c];
            }
        }

        /// <summary>
        /// Access collection via the attribute's group and element numbers.
        /// </summary>
        /// <param name="group">Group number</param>
        /// <param name="element">Element number</param>
        /// <returns><see cref="DicomAttribute"/></returns>
        public virtual DicomAttribute this[int group, int element] {
            get {
                uint _I;
                // Group and element are cut to 16 bits each before they are combined, so
                // out-of-range ints wrap instead of failing.
                _I = DicomAttribute.CombineTag((ushort)group,(ushort)element);
                if (attributes.Keys.Contains(_I)) {
                    return attributes[_I];
                }
                // A missing tag returns the shared EmptyAttribute, never null, so callers test
                // ExistsWithValue rather than checking for null.
                return DicomAttribute.EmptyAttribute;
            }
        }




        internal DicomAttribute GetAttribute(ushort group, ushort element) {
            return this[(int)group, (int)element];
        }



        internal DicomAttribute GetAttributeByKeyword(Keyword keyword) {
            return this[keyword];
        }

        internal void WriteToFile(string fileName, bool isPart10, string transferSyntax, object quality, DicomDataSet metaHeader, string reserved, WriteBehaviours behaviour) {
            DicomLogger.LogMessage(null, LogLevel.LOG, "Writing to File: " + fileName);
            try {
                // FileMode.Create truncates an existing file, and FileShare.None locks out other
                // readers until the write finishes.
                var _Outfile = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
                try {
                    WriteToStream(_Outfile, isPart10, transferSyntax, quality, metaHeader, behaviour);
                } finally {
                    if (_Outfile != null) {
                        _Outfile.Dispose();
                    }
                }
            } catch {
                // Any failure while writing deletes the file, so no partial file is left behind,
                // and the original exception is rethrown. A failure while opening the file also
                // reaches this point.
                File.Delete(fileName);
                throw;
            }
        }

        internal void WriteToBuffer(out byte[] buffer, bool isPart10, string transferSyntax, object quality, DicomDataSet metaHeader, WriteBehaviours behaviour)
        {
            // The buffer starts with 100000 bytes of room for the non-pixel attributes, plus a
            // guess at the pixel size. For example, 512x512 frames of 2 bytes over 10 frames give
            // 5242880 bytes, halved to 2621440 for a compressed syntax. The result is capped at
            // 536870911 bytes so the cast to int cannot overflow. MemoryStream still grows past
            // this size if the guess is too small.
            long _L = 100000;
            if (Pixels != null)
            {
                //Predict expansion of image.
                long _Pixels = NativeFrameLength * FrameCount;
                if (Utils.IsEncapsulated(transferSyntax))
                {
                    _Pixels /= 2;
                }
                _Pixels = Math.Min(_Pixels, 536870911L);
                _L += _Pixels;
            }
            var _L2 = new MemoryStream((int)_L);
            this.WriteToStream(_L2, isPart10, transferSyntax, quality, metaHeader, behaviour);
            buffer = _L2.ToArray();
            _L2.Close();
        }

        /// <summary>
        /// Writes DICOM Dataset to a file.
        /// </summary>
        /// <param name="FileName">Full Path to write data.</param>
        /// <param name="TransferSyntax">Transfer Syntax for written image data.</param>
        /// <param name="Quality">Compression quality for lossy codecs.</param>
        /// <remarks>
        /// Writes the internal data structure <see cref="WelroVo.DicomDataSet">DicomDataSet</see> into a file with a meta header. By 
        /// using the <see cref="TransferSyntax">Transfer Syntax</see> parameter the desired transformation may be performed.
        /// </remarks>
        /// <exception cref="WelroVo.DicomException">Code 519: No internal Codec for compressed Transfer Syntax - Transfer Syntax not supported by WelroVo.Net.</exception>
        public void Write(string FileName, string TransferSyntax, object Quality)
        {
            this.WriteToFile(FileName, true, TransferSyntax, Quality, null, "", null);

        }
        /// <summary>
        /// Writes the <see cref="DicomDataSet"/> (with attached <paramref name="MetaHeader"/>) to a file. 
        /// </summary>
        /// <param name="FileName">The file name with path to save the <see cref="DicomDataSet"/> to.</param>
        /// <param name="TransferSyntax">The TransferSyntax to save the dataset with. <see cref="UIDs.TransferSyntaxes" /></param>
        /// <param name="Quality">Compression quality for lossy codecs.</param>
        /// <param name="MetaHeader">
        /// The <see cref="DicomDataSet"/> containing the meta header attributes for this DICOM image.</param>
        /// <remarks>
        /// Writes the internal data structure (DataSet) into a file with a meta header. By using the TransferSyntax parameter the desired transformation may be performed.
        /// </remarks>
        /// <exception cref="WelroVo.DicomException">Code 519: No internal Codec for compressed Transfer Syntax - Transfer Syntax not supported by WelroVo.Net.</exception>
        public void Write(string FileName, string TransferSyntax, object Quality, DicomDataSet MetaHeader)
        {
            this.WriteToFile(FileName, true, TransferSyntax, Quality, MetaHeader, "", null);
        }

        internal void WriteToStream(Stream stream, bool isPart10, string transferSyntax, object quality, DicomDataSet metaHeader, WriteBehaviours behaviour) {
            // A dataset that must be written in Explicit VR Little Endian is rejected with code
            // 519 if any other syntax is asked for. This check runs before the transfer syntax
            // support check and the licence check.
            if (this.IsDirectoryRoot(ProcessPhase.Pending) && transferSyntax != TransferSyntaxes.ExplicitVRLittleEndian) {
                throw new DicomException(519);
            }
            // A transfer syntax that cannot be processed fails with code 529, and no bytes are
            // written to the stream.
            if (!DicomMediaUtilities.TryProcess(DicomUid.FromString(transferSyntax))) {
                throw new DicomException(529, transferSyntax);
            }
			
			DicomLogger.LogMessage(null, LogLevel.DEBUG, "Pre-permission check");
			
			// The licence check comes after both syntax checks and before any byte is written.
			LicenceChecks.CheckWriteLicence();
			
			DicomLogger.LogMessage(null, LogLevel.DEBUG, "Post-permission check");
			
			WriteToStreamInternal(stream, isPart10, transferSyntax, quality, metaHeader, behaviour);
        }

        /// <summary>The write itself, after WriteToStream's syntax and licence checks.</summary>
        internal void WriteToStreamInternal(Stream stream, bool isPart10, string transferSyntax, object quality, DicomDataSet metaHeader, WriteBehaviours behaviour) {
			var _P = new StreamPixelData(stream, true, ProcessPhase.Pending, true, CompressedFrameStream);
				
            DicomLogger.LogMessage(_P, LogLevel.DEBUG, "Post-CAssociationFile");
				
            // A null behaviour keeps the writer's default tag constants.
            if (behaviour != null) {
                _P.TagConstants = behaviour;
            }
            _P.StoreMessage(ProcessPhase.Pending, this, isPart10, transferSyntax, quality, metaHeader);
        }
        /// <summary>
        /// Writes DICOM Dataset to a file.
        /// </summary>
        /// <param name="FileName">Full Path to write data.</param>
        /// <param name="TransferSyntax">Transfer Syntax for written image data.</param>
        /// <param name="Quality">Compression quality for lossy codecs.</param>
        /// <param name="MetaHeader">Meta header to write to the file.</param>
        /// <param name="Behaviour">Options controlling the write.</param>
        /// <remarks>
        /// Writes the internal data structure <see cref="WelroVo.DicomDataSet">DicomDataSet</see> into a file. 
        /// </remarks>
        /// <exception cref="WelroVo.DicomException">Code 519: No internal Codec for compressed Transfer Syntax - Transfer Syntax not supported by WelroVo.Net.</exception>
        public void Write(string FileName, string TransferSyntax, object Quality, DicomDataSet MetaHeader, WriteBehaviours Behaviour)
        {
            this.WriteToFile(FileName, true, TransferSyntax, Quality, MetaHeader, "", Behaviour);
        }

        /// <summary>
        /// Writes DICOM Dataset to a stream.
        /// </summary>
        /// <param name="Stream">Stream to write binary data to.</param>
        /// <param name="TransferSyntax">Transfer Syntax for written image data.</param>
        /// <param name="Quality">Compression quality for lossy codecs.</param>
        /// <param name="MetaHeader">Meta header to write to the stream.</param>
        /// <param name="Behaviour">Options controlling the write.</param>
        /// <remarks>
        /// Writes the internal data structure <see cref="WelroVo.DicomDataSet">DicomDataSet</see> to a <see cref="System.IO.Stream">Stream</see>
        /// .
        /// </remarks>
        /// <exception cref="WelroVo.DicomException">Code 519: No internal Codec for compressed Transfer Syntax - Transfer Syntax not supported by WelroVo.Net.</exception>
        public void Write(Stream Stream, string TransferSyntax, object Quality, DicomDataSet MetaHeader, WriteBehaviours Behaviour)
        {
            this.WriteToStream(Stream, true, TransferSyntax, Quality, MetaHeader, Behaviour);
        }



        /// <summary>
        /// Writes DICOM Dataset to a file using the default transfer syntax.
        /// </summary>
        /// <param name="FileName">Full Path to write data.</param>
        /// <param name="isPart10">Whether to write the meta header.</param>
        /// <remarks>
        /// Writes the internal data structure <see cref="WelroVo.DicomDataSet">DicomDataSet</see> into a file using Explicit VR Little Endian.
        /// </remarks>
        /// <exception cref="WelroVo.DicomException">Code 519: No internal Codec for compressed Transfer Syntax - Transfer Syntax not supported by WelroVo.Net.</exception>
        public void Write(string FileName, bool isPart10)
        {
            this.WriteToFile(FileName, isPart10, TransferSyntaxes.ExplicitVRLittleEndian, null, null, "", null);
        }


        /// <summary>
        /// Writes DICOM Dataset to a file.
        /// </summary>
        /// <param name="FileName">Full Path to write data.</param>
        /// <param name="TransferSyntax">Transfer Syntax for newly written image data from source Transfer Syntax.</param>
        /// <param name="MetaHeader">Meta header to write to the new file.</param>
        /// <remarks>
        /// Writes the internal data structure <see cref="WelroVo.DicomDataSet">DicomDataSet</see> into a file. By using the <see cref="TransferSyntax">Transfer Syntax</see> 
        /// parameter the desired transformation may be performed.
        /// </remarks>
        /// <exception cref="WelroVo.DicomException">Code 519: No internal Codec for compressed Transfer Syntax - Transfer Syntax not supported by WelroVo.Net.</exception>
        public void Write(string FileName, string TransferSyntax, DicomDataSet MetaHeader)
        {

            this.WriteToFile(FileName, true, TransferSyntax, null, MetaHeader, "", null);
        }

        /// <summary>
        /// Writes DICOM Dataset to a file.
        /// </summary>
        /// <param name="FileName">Full Path to write data.</param>
        /// <param name="TransferSyntax">Transfer Syntax for newly written image data from source Transfer Syntax.</param>
        /// <remarks>
        /// Writes the internal data structure <see cref="WelroVo.DicomDataSet">DicomDataSet</see> into a file with a meta header.
        /// </remarks>
        /// <exception cref="WelroVo.DicomException">Code 519: No internal Codec for compressed Transfer Syntax - Transfer Syntax not supported by WelroVo.Net.</exception>
        public void Write(string FileName, string TransferSyntax)
        {
            this.WriteToFile(FileName, true, TransferSyntax, null, null, "", null);
        }





        /// <summary>
        /// Writes DICOM Dataset to a file using the default transfer syntax.
        /// </summary>
        /// <param name="FileName">Full Path to write data.</param>
        /// <remarks>
        /// Writes the internal data structure <see cref="WelroVo.DicomDataSet">DicomDataSet</see> into a file using Explicit VR Little Endian. 
        /// </remarks>
        /// <exception cref="WelroVo.DicomException">Code 519: No internal Codec for compressed Transfer Syntax - Transfer Syntax not supported by WelroVo.Net.</exception>
        public void Write(string FileName)
        {
            this.WriteToFile(FileName, true, TransferSyntaxes.ExplicitVRLittleEndian, null, null, "", null);
        }

        /// <summary>
        /// Writes DICOM Dataset to a file using the default <see cref="WelroVo.UIDs.TransferSyntaxes">Transfer Syntax</see>.
        /// </summary>
        /// <param name="FileName">Full Path to write data.</param>
        /// <param name="MetaHeader">Meta header to write to the new file.</param>
        /// <remarks>
        /// Writes the internal data structure <see cref="WelroVo.DicomDataSet">DicomDataSet</see> into a file using Explicit VR Little Endian.
        /// </remarks>
        /// <exception cref="WelroVo.DicomException">Code 519: No internal Codec for compressed Transfer Syntax - Transfer Syntax not supported by WelroVo.Net.</exception>
        public void Write(string FileName, DicomDataSet MetaHeader)
        {
            this.WriteToFile(FileName, true, TransferSyntaxes.ExplicitVRLittleEndian, null, MetaHeader, "", null);
        }





        /// <summary>
        /// Writes DICOM Dataset to a Stream.
        /// </summary>
        /// <param name="Stream">Stream to write binary data to.</param>
        /// <param name="TransferSyntax">Transfer Syntax for newly written image data from source Transfer Syntax.</param>
        /// <param name="Quality">Compression quality for lossy codecs.</param>
        /// <remarks>
        /// Writes the internal data structure <see cref="WelroVo.DicomDataSet">DicomDataSet</see> to a <see cref="System.IO.Stream">Stream</see>
        /// with its meta header. By using the <see cref="TransferSyntax">Transfer Syntax</see> parameter the desired transformation may be performed.
        /// </remarks>
        /// <exception cref="WelroVo.DicomException">Code 519: No internal Codec for compressed Transfer Syntax - Transfer Syntax not supported by WelroVo.Net.</exception>
        public void Write(Stream Stream, string TransferSyntax, object Quality)
        {
            this.WriteToStream(Stream, true, TransferSyntax, Quality, null, null);
        }

        /// <summary>
        /// Writes DICOM Dataset to a Stream, part10.
        /// </summary>
        /// <param name="Stream">Stream to write binary data to.</param>
        /// <param name="isPart10">flag to indicate whether to write the header and write in part10.</param>
        /// <remarks>
        /// Writes the internal data structure <see cref="WelroVo.DicomDataSet">DicomDataSet</see> to a <see cref="System.IO.Stream">Stream</see> using Explicit VR Little Endian.
        /// </remarks>
        /// <exception cref="WelroVo.DicomException">Code 519: No internal Codec for compressed Transfer Syntax - Transfer Syntax not supported by WelroVo.Net.</exception>
        public void Write(Stream Stream, bool isPart10)
        {
            this.WriteToStream(Stream, isPart10, TransferSyntaxes.ExplicitVRLittleEndian, null, null, null);
        }
    }
}
