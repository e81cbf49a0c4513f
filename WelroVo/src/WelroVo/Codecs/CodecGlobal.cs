/*
 * Keeps a process-wide registry that maps each codec operation and upper-cased transfer syntax key
 * to the codec factory that handles it. The static constructor fills it with built-in factories
 * and, if present next to the application, an FFmpeg adapter assembly. More factories can be added
 * later, from an instance or by scanning an assembly's types. Lookups normalise the key and then
 * ask the chosen factory for a compressor, decompressor, importer or exporter. The public
 * Decompress method builds a minimal data set from image dimensions and runs a decompressor on one
 * frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Text;
using WelroVo.Enums;
using WelroVo.UIDs;

namespace WelroVo.Codecs
{
    public static class CodecGlobal
    {
        /// <summary>
        /// Outer key is the operation, inner key is the upper-cased transfer syntax UID or export
        /// extension; a later registration for the same key replaces the earlier factory.
        /// </summary>
        internal static readonly Dictionary<CodecOperation, Dictionary<string, CodecFactory>> codecs;
        /// <summary>
        /// Fixed list of the four operations; both the constructor and RegisterCodec iterate it, so
        /// every operation has an inner dictionary before any lookup.
        /// </summary>
        internal static readonly CodecOperation[] operations;
        /// <summary>
        /// Set to true the first time CreateCodecs runs, under a lock on the CodecGlobal type.
        /// </summary>
        private static bool codecsCreated;

        static CodecGlobal()
        {
            codecs = new Dictionary<CodecOperation, Dictionary<string, CodecFactory>>();
            // The inner dictionaries must exist before the RegisterCodec calls below, which index
            // codecs[operation] directly.
            operations = new CodecOperation[] { CodecOperation.Compress, CodecOperation.Decompress, CodecOperation.Import, CodecOperation.Export };
            foreach (CodecOperation operation in operations)
                codecs[operation] = new Dictionary<string, CodecFactory>();

            // Default codecs
            RegisterCodec(new CodecFactories.RleFactory());
            RegisterCodec(new CodecFactories.JpegLossyFactory());
            RegisterCodec(new CodecFactories.JpegLosslessFactory());
            RegisterCodec(new CodecFactories.JpegLSFactory());
            RegisterCodec(new CodecFactories.Jpeg2000Factory());
            RegisterCodec(new CodecFactories.JP2Factory());
            RegisterCodec(new CodecFactories.JpipFactory());
            RegisterCodec(new CodecFactories.EncapsulatedDocumentFactory());
            RegisterCodec(new WelroVo.InternalCodecs.CodecFactories.TgaFactory());
            RegisterCodec(new CodecFactories.PgcFactory());

            // Any failure while loading the adapter is logged and swallowed, so the built-in
            // codecs stay registered and the type still initialises.
            try
            {
                // The adapter file is chosen by process bitness and looked for only in the
                // application base directory.
                string adapter = Path.Combine(AppContext.BaseDirectory, Environment.Is64BitProcess ? "FFmpeg.Adapter.x64.40.dll" : "FFmpeg.Adapter.x86.40.dll");
                Assembly assembly = File.Exists(adapter) ? Assembly.LoadFrom(adapter) : null;
                if (assembly == null)
                    DicomLogger.LogMessage(null, LogLevel.WARNING, "MPEG Adapter DLL not found");
                else
                {
                    CodecFactory factory = null;
                    // CreateInstance returns null when the type is not found, and the as cast
                    // gives null if it is not a CodecFactory; in both cases nothing is registered.
                    factory = assembly.CreateInstance("FFmpeg.Adapter.MpegFactory") as CodecFactory;
                    if (factory != null)
                        RegisterCodec(factory);
                }
            }
            catch (Exception errorLoadingAdapter)
            {
                DicomLogger.LogExceptionChain(null, errorLoadingAdapter, "Error loading FFmpeg adapter");
            }
        }

        /// <summary>
        /// Registers a codec in the dictionary of codecs
        /// </summary>
        public static void RegisterCodec(CodecFactory codec)
        {
            foreach (CodecOperation operation in operations)
            {
                // A factory that returns null for an operation is skipped for that operation. Each
                // returned key is upper-cased to match the normalisation in GetCodecFactory.
                string[] supportedTransferSyntaxes = codec.SupportedTransferSyntaxes(operation);
                if (supportedTransferSyntaxes != null)
                    foreach (string s in supportedTransferSyntaxes)
                        codecs[operation][s.ToUpper()] = codec;
            }
        }

        /// <summary>
        /// Only subclasses of CodecFactory are registered. They need a public parameterless
        /// constructor; otherwise GetConstructor returns null and the Invoke call throws to the
        /// caller.
        /// </summary>
        internal static void AddCodecFactoryType(Type type)
        {
            if (type.IsSubclassOf(typeof(CodecFactory)))
                RegisterCodec(type.GetConstructor(Type.EmptyTypes).Invoke(null) as CodecFactory);
        }

        /// <summary>
        /// Returns null rather than throwing unless throwerror is set and the key looks like a
        /// DICOM transfer syntax UID.
        /// </summary>
        private static CodecFactory GetCodecFactory(CodecOperation operation, string TransferSyntax, bool throwerror)
        {
            CodecFactory factory = null;
            // A null key short-circuits before normalisation and never throws, even when
            // throwerror is true.
            if (TransferSyntax == null) return null;    // Ignore for this and derived transfersyntaxes
            CreateCodecs();
            // Only the part before the first '/' is used, so "1.2.840.10008.1.2.4.50/extra" is
            // looked up as "1.2.840.10008.1.2.4.50".
            TransferSyntax = TransferSyntax.ToUpper().Split('/')[0];

            if (codecs[operation].ContainsKey(TransferSyntax))
                factory = codecs[operation][TransferSyntax];
            // Keys outside the 1.2.840.10008.1.2 prefix, such as export extensions, give null
            // instead of an exception when no factory matches.
            if ((factory == null) && throwerror && TransferSyntax.StartsWith("1.2.840.10008.1.2"))
                throw new DicomException(DicomError.UnsupportedFormat, TransferSyntax);

            return factory;
        }

        internal static bool CheckCompressedFileType(Stream aFile, string transferSyntax)
        {
            CodecFactory codec = GetCodecFactory(CodecOperation.Decompress, transferSyntax, false);
            // A syntax with no registered decompressor is treated as matching, so uncompressed
            // syntaxes pass this check.
            if (codec == null) return true;
            return codec.CheckStart(aFile, transferSyntax);
        }

        /// <summary>
        /// Probes the stream with every registered decompression factory and returns the first
        /// transfer syntax whose start check succeeds, or null if none does.
        /// </summary>
        internal static string CheckCompressedFileType(Stream aFile)
        {
            // Go through all decompression codecs and ask this to return TransferSyntax
            foreach (CodecFactory codec in codecs[CodecOperation.Decompress].Values)
            {
                // A factory registered under several syntaxes appears once per key in Values, so
                // its syntaxes can be tested more than once.
                string[] ts = codec.SupportedTransferSyntaxes(CodecOperation.Decompress);
                foreach (string tsToTest in ts)
                    if (codec.CheckStart(aFile, tsToTest))
                        return tsToTest;
            }
            return null;
        }

        internal static IDecompressor GetDecompressor(CodecOperation operation, string TransferSyntax, bool throwerror, Stream aStream, DicomDataSet dds, int expectedFrameSize)
        {
            CodecFactory factory = GetCodecFactory(operation, TransferSyntax, throwerror);
            if (factory == null) return null;
            // The original TransferSyntax string, including any '/' suffix, is passed to the
            // factory, not the normalised lookup key.
            return factory.Decompressor(TransferSyntax, aStream, dds, expectedFrameSize);
        }

        internal static ICompressor GetCompressor(CodecOperation operation, string TransferSyntax, bool throwerror)
        {
            CodecFactory factory = GetCodecFactory(operation, TransferSyntax, throwerror);
            if (factory == null) return null;
            return factory.Compressor(TransferSyntax);
        }

        internal static IImporter GetImporter(string TransferSyntax, bool throwerror)
        {
            CodecFactory factory = GetCodecFactory(CodecOperation.Import, TransferSyntax, throwerror);
            if (factory == null) return null;
            return factory.Importer(TransferSyntax);
        }

        internal static IExporter GetExporter(string extension, bool throwerror)
        {
            // Export factories are keyed by file extension, so the extension is used as the lookup
            // key and is upper-cased like a UID.
            CodecFactory factory = GetCodecFactory(CodecOperation.Export, extension, throwerror);
            if (factory == null) return null;
            return factory.Exporter(extension);
        }

        /// <summary>
        /// AddCodec adds the codec in the assembly
        /// </summary>
        public static void AddCodec(Assembly Assembly)
        {
            DicomLogger.LogMessage(null, LogLevel.DEBUG, "Doing " + Assembly);
            try
            {
                Type[] types;
                
                // When some types fail to load, GetTypes throws ReflectionTypeLoadException, and
                // its Types array still holds the types that did load, with null entries for those
                // that failed.
                try
                {
                    types = Assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException Ex)
                {
                    types = Ex.Types;
                }

                // Each type is tried on its own, so one bad type is logged and the scan moves on
                // to the next.
                foreach (Type type in types)
                    try
                    {
                        // Skips the null entries left by a partial type load, as well as
                        // interfaces and value types.
                        if (type != null)
                            if (type.IsClass)
                                AddCodecFactoryType(type);
                    }
                    catch (Exception tryToAddType)
                    {
                        ShowCodecExtra(tryToAddType);
                    }
            }
            catch (Exception generalError)
            {
                ShowCodecExtra(generalError);
            }
        }

        public static void AddCodec(string AsemblyFilename)
        {
            DicomLogger.LogMessage(null, LogLevel.CODEC, "Loading file: " + AsemblyFilename);
            try
            {
                // The string is passed to Assembly.Load, which resolves it as an assembly name.
                // Load failures are logged, not thrown.
                AddCodec(Assembly.Load(AsemblyFilename));
            }
            catch (Exception loadError)
            {
                ShowCodecExtra(loadError);
                // Reflection and load failures often wrap the real cause, so the inner exception
                // is logged too.
                if (loadError.InnerException != null)
                    ShowCodecExtra(loadError.InnerException);
            }
        }

        private static void CreateCodecs()
        {
            // Uses the lock so that the flag is set only once when several threads do lookups at
            // the same time.
            lock (typeof(CodecGlobal))
                if (!codecsCreated)
                {
                    codecsCreated = true;
                }
        }


        internal static void ShowCodecExtra(Exception anException)
        {
            StringBuilder s = new StringBuilder();

            s.AppendLine("Error in AddCodec: " + anException.Message + " (from " + anException.GetType()?.ToString() + ")");
            // For partial type loads, each loader exception is added, because the outer message
            // alone does not say which types failed.
            if (anException is ReflectionTypeLoadException)
                foreach (Exception ex in (anException as ReflectionTypeLoadException).LoaderExceptions)
                    s.AppendLine("\r\nLoaderException is " + ex.Message);
            DicomLogger.LogMessage(null, LogLevel.CODEC, s.ToString());
        }

        /// <summary>
        /// AvailableTransferSyntaxes returns all IDs of the supported TransferSyntaxes as a string array
        /// </summary>
        /// <param name="IncludeOnlyCompress">Only include transfer syntaxes that can be compressed</param>
        /// <param name="IncludeOnlyDecompress">Only include transfer syntaxes that can be decompressed</param>
        /// <returns>The transfer syntax UIDs</returns>
        public static string[] AvailableTransferSyntaxes(bool IncludeOnlyCompress, bool IncludeOnlyDecompress)
        {
            CreateCodecs();
            List<string> sorted = new List<string>();

            // The three uncompressed syntaxes are always listed first, whatever the filter flags
            // are.
            sorted.Add(TransferSyntaxes.ImplicitVRLittleEndian);
            sorted.Add(TransferSyntaxes.ExplicitVRLittleEndian);
            sorted.Add(TransferSyntaxes.ExplicitVRBigEndian);

            // Compression keys are added unless only decompressible syntaxes are asked for. The
            // prefix test leaves out non-UID keys such as extensions.
            if (IncludeOnlyDecompress == false)
                foreach (string sCompress in codecs[CodecOperation.Compress].Keys)
                    if (sCompress.StartsWith("1.2.840.10008.1.2"))
                        sorted.Add(sCompress);

            // Decompression keys are added unless only compressible syntaxes are asked for,
            // skipping any already listed from compression.
            if (IncludeOnlyCompress == false)
                foreach (string sDecompress in codecs[CodecOperation.Decompress].Keys)
                    if (sDecompress.StartsWith("1.2.840.10008.1.2"))
                        if (!sorted.Contains(sDecompress))
                            sorted.Add(sDecompress);

            // With both flags set, neither loop above runs. The result is built from the
            // compress-only list, keeping entries that also have a decompressor.
            if (IncludeOnlyCompress == true && IncludeOnlyDecompress == true)
            {
                string[] all = AvailableTransferSyntaxes(true, false);
                foreach (string ts in all)
                    if (codecs[CodecOperation.Decompress].ContainsKey(ts))
                        sorted.Add(ts);
            }
            
            return sorted.ToArray();
        }

        /// <summary>
        /// Decompress a stream to object
        /// </summary>
        /// <param name="CompressedData">Stream of compressed Data</param>
        /// <param name="DestinationData">Object of pixel data</param>
        /// <param name="Size">Size of frame</param>
        /// <param name="Bits">Bits of precision</param>
        /// <param name="Planes">Samples per pixel</param>
        /// <param name="TransferSyntax">Supported TransferSyntaxes</param>
        /// <seealso cref="AvailableTransferSyntaxes"/>
        public static void Decompress(Stream CompressedData, Array DestinationData, Size Size, 
            int Bits, int Planes, string TransferSyntax)
            {
            // One frame is decoded; the same value is passed as the expected frame size and as
            // both frame counts in the arguments.
            const int ObjectsInstance = 1;
            DicomDataSet ds = new DicomDataSet();
            // BitsAllocated is Bits rounded up to a whole byte. For example, Bits 12 gives
            // (12+7)/8*8 = 16, and Bits 8 stays 8.
            ds.Add(Keyword.BitsAllocated, (Bits + 7) / 8 * 8);
            ds.Add(Keyword.BitsStored, Bits);
            // HighBit is set to the top stored bit, so 12 stored bits give HighBit 11.
            ds.Add(Keyword.HighBit, Bits - 1);
            ds.Add(Keyword.SamplesPerPixel, Planes);
            ds.Add(Keyword.Rows, Size.Height);
            ds.Add(Keyword.Columns, Size.Width);
            // throwerror is true, so an unsupported DICOM syntax raises DicomException here. A
            // non-DICOM key with no factory gives null, and the Decompress call below then fails.
            IDecompressor decompressor = GetDecompressor(CodecOperation.Decompress, TransferSyntax, true,
                CompressedData, ds, ObjectsInstance);
            DecompressionArguments instance = new DecompressionArguments(ds,
                CompressedData, DestinationData, TransferSyntax, null, ObjectsInstance, ObjectsInstance);
            // The decoded pixels are written into DestinationData, which the caller must size for
            // Rows × Columns × SamplesPerPixel values.
            decompressor.Decompress(instance);
            }
    }
}
