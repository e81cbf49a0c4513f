/*
 * Holds process-wide settings and helpers for the DICOM library in one static class. The static
 * constructor first sets field defaults. It then fills the SOP class groups with their offered and
 * accepted transfer syntax lists, builds the UID-to-name map and loads the config file; each of
 * these steps is guarded, so a failure is logged and the later steps still run. Named integer and
 * string settings live in two in-memory dictionaries keyed by a normalized name, and every set
 * reloads the cached values and raises RegValuesChangedEvent. Other members build and split tag
 * keywords, create UIDs from a shared counter, classify status codes, check file headers, raise
 * log, UID-change and fragment-validation events, and hand out per-thread pooled arrays.
 */
using WelroVo.Codecs;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.EventArguments;
using WelroVo.Internal;
using WelroVo.UIDs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace WelroVo
{
    /// <summary>
    /// All state is static, so every setting here is shared by the whole process; the two
    /// ThreadStatic pixel cache fields are the only per-thread state.
    /// </summary>
    public static class DicomGlobal
    {
        #region Internal members

        /// <summary>
        /// If this is true, then DSs and ISs are returned as strings the way they were read from the file.
        /// </summary>
        internal static bool dsAndIsAsStrings;

        /// <summary>
        /// The numeric part of a unique identifier added to DICOM files WelroVo creates
        /// </summary>
        private static int uidCounter;

        /// <summary>
        /// This is a random number generator
        /// </summary>
        internal static Random randomSource;

        /// <summary>
        /// This collection is for GetRegString()
        /// </summary>
        internal static Dictionary<string, string> regStrings;

        /// <summary>
        /// This collection is for GetRegWord()
        /// </summary>
        internal static Dictionary<string, int> regWords;

        /// <summary>
        /// Counts calls to OnMilliSecondTimer. It is volatile so that ElapsedMillseconds, read on
        /// another thread, sees the latest count rather than a cached one.
        /// </summary>
        internal static volatile int milliSecondTicks;

        /// <summary>
        /// Within this class only OnShutdown writes it, and always to true.
        /// </summary>
        internal static bool shutdownRequested;

        /// <summary>
        /// Fixed once by DetectPlatform inside the static constructor; FreeBSD is reported as
        /// Linux, and if detection throws the field keeps the enum's default value.
        /// </summary>
        internal static readonly WorkingPlatform platform;

        /// <summary>
        /// This collection contains the ignored attributes
        /// </summary>
        internal static List<ulong> ignoredAttributes;

        /// <summary>
        /// This collection contains the known sop classes and transfer syntaxes in UID format and their names.
        /// </summary>
        internal static Dictionary<string, string> uidNames;

        /// <summary>
        /// Set to LogLevel.ERROR through the FlushLevel property during the static constructor.
        /// </summary>
        private static LogLevel flushLevel;

        private static ReadBehaviours defaultReadBehaviour;

        private static WriteBehaviours defaultWriteBehaviour;

        private static readonly List<Keyword> deidentifyInLog;

        private static bool showTextBoxForPresentationStates;

        private static int maximumNesting;

        /// <summary>
        /// The current log file being written to if any
        /// </summary>
        internal static string logFilePath;

        /// <summary>
        /// IPv4 (InterNetwork) unless changed through DefaultIpAddressFamily.
        /// </summary>
        private static AddressFamily defaultIpAddressFamily;

        /// <summary>
        /// Twenty-five seconds by default, exposed through DisplayCacheTime.
        /// </summary>
        private static TimeSpan displayCacheTime;

        private static IColourConverter colourConverter;

        private static bool renderException;

        /// <summary>
        /// All four date bounds start at DateTime.MinValue or DateTime.MaxValue, so they impose no
        /// limit until a caller narrows them.
        /// </summary>
        private static DateTime validDateMin;

        private static DateTime validDateMax;

        private static DateTime minimumDateTime;

        private static DateTime maximumDateTime;

        /// <summary>
        /// Defaults to "ISO_IR 100", the DICOM defined term for the Latin-1 character repertoire.
        /// </summary>
        private static string defaultCharacterSet;

        private static bool assume2022Escapes;

        /// <summary>
        /// Maps each SOP class group to the UIDs in it. AddToSOPClassGroup keeps a UID in at most
        /// one list, so FindGroup's answer does not depend on dictionary enumeration order.
        /// </summary>
        private static Dictionary<SOPClassGroups, List<string>> sopClassGroups;

        /// <summary>
        /// Per-group transfer syntax UIDs proposed on outgoing requests; LoadSopClassGroups fills
        /// the defaults and the AddTo, RemoveFrom and Clear methods edit them.
        /// </summary>
        private static Dictionary<SOPClassGroups, List<string>> offeredTransferSyntaxes;

        /// <summary>
        /// Per-group transfer syntax UIDs that are accepted; it is filled and edited the same way
        /// as the offered lists, but by default it holds more syntaxes for the image groups.
        /// </summary>
        private static Dictionary<SOPClassGroups, List<string>> acceptedTransferSyntaxes;

        /// <summary>
        /// Six labels in the order right, left, anterior, posterior, inferior, superior;
        /// DirectionStrings replaces the whole array.
        /// </summary>
        internal static string[] directionNames;

        /// <summary>
        /// Fourteen labels; QuadrupedDirectionStrings only accepts arrays of exactly this length.
        /// </summary>
        private static string[] quadrupedDirectionNames;

        /// <summary>
        /// Starts at 1 and is replaced by the processor count in the static constructor;
        /// GetTaskScheduler treats a value of 1 as run inline.
        /// </summary>
        private static int threadCount;

        private static string productName;

        /// <summary>
        /// An empty string marks the value as not yet loaded; the ImplementationUID getter fills it
        /// on first read and keeps it afterwards.
        /// </summary>
        private static string implementationUid;

        /// <summary>
        /// Empty until first read, like implementationUid; the ImplementationName getter loads it
        /// and truncates it to 16 characters.
        /// </summary>
        private static string implementationName;

        /// <summary>
        /// Built once from a fixed root followed by the assembly file version, so it differs
        /// between file versions; if the version can't be read, the last component is "Unknown".
        /// </summary>
        private static readonly string myImplementationUid;

        /// <summary>
        /// Fallback for ImplementationName when no "ImplementationName" string setting exists; at
        /// 11 characters it fits the 16-character limit.
        /// </summary>
        internal const string DefaultImplementationName = "WelroVoCore";

        /// <summary>
        /// 65535 is 0xFFFF, the low 16 bits of a 32-bit keyword, which KeywordElement keeps to get
        /// the element number.
        /// </summary>
        internal const int ElementMask = 65535;

        private static float minFontSize;

        /// <summary>
        /// Zero by default, and with IsLogLevelEnabled's bit test that enables no level until a
        /// mask is set.
        /// </summary>
        private static LogLevel eventLogLevel;

        /// <summary>
        /// A full frames pixel storage, note that this WeakReference is for each thread separately
        /// </summary>
        [ThreadStatic]
        private static WeakReference pixelCache;

        /// <summary>
        /// ThreadStatic, so each thread starts with false and setting UsePixelCache on one thread
        /// leaves every other thread unchanged.
        /// </summary>
        [ThreadStatic]
        private static bool usePixelCache;

        /// <summary>
        /// Gives stable ids to object instances for GetObjectId; it is created once in the static
        /// constructor and shared by all callers.
        /// </summary>
        private static readonly ObjectIDGenerator objectIdGenerator;

        private static string signingLicensePrefix;

        private static bool usePerformanceCounters;

        private static bool combinePDVs;

        private static bool lockGdiOperations;

        private static float fontScaling;

        private static bool indentJson;

        /// <summary>
        /// NextSequenceNumber increments it with Interlocked starting from 0, so the first number
        /// handed out is 1.
        /// </summary>
        internal static int sequenceCounter;

        private static ViewerMode preferredBitmapMode;

        private static string defaultFFmpegFilter;

        /// <summary>
        /// Default SOP class UIDs that DefaultSOPClasses exposes read-only; assigned at the very
        /// end of the static constructor, after all the guarded steps.
        /// </summary>
        internal static List<string> sopClassList;

        private static bool reuseOnlyExactArraySize;

        private static bool reUseArrays;

        private static bool failOnSuspiciousPreamble;

        /// <summary>
        /// Exposed as PreambleFileSignatures; the getter returns this same list, so callers can add
        /// or remove signatures in place.
        /// </summary>
        private static List<FileSignature> preambleFileSignatures;

        private static bool preserveDoublePrecision;

        private static bool enable10BitDisplay;

        private static int jpipInitialSize;

        private static bool descriptionAsSerializationTag;

        private static bool ignoreShortPixelData;

        private static bool runningInDocker;

        /// <summary>
        /// Holds element numbers 4112 and 4113, that is 0x1010 and 0x1011, by default.
        /// </summary>
        private static List<ushort> hologicCompressedDataAttributeElements;
        #endregion

        #region Static constructor

        /// <summary>
        /// Sets field defaults first, so later steps and their failure paths can read them, then
        /// runs the loading steps in a fixed order. Each risky step has its own try block that logs
        /// and carries on, so a failure in one, such as a missing UID type, doesn't stop the steps
        /// after it.
        /// </summary>
        static DicomGlobal()
        {
            ignoredAttributes = new List<ulong>();
            deidentifyInLog = new List<Keyword>();
            maximumNesting = 20;
            defaultIpAddressFamily = AddressFamily.InterNetwork;
            displayCacheTime = new TimeSpan(0, 0, 25);
            colourConverter = new ColourConverter();
            renderException = false;
            validDateMin = DateTime.MinValue;
            validDateMax = DateTime.MaxValue;
            minimumDateTime = DateTime.MinValue;
            maximumDateTime = DateTime.MaxValue;
            defaultCharacterSet = "ISO_IR 100";
            assume2022Escapes = true;
            sopClassGroups = new Dictionary<SOPClassGroups, List<string>>();
            offeredTransferSyntaxes = new Dictionary<SOPClassGroups, List<string>>();
            acceptedTransferSyntaxes = new Dictionary<SOPClassGroups, List<string>>();
            directionNames = new string[]
            {
                "R",
                "L",
                "A",
                "P",
                "I",
                "S"
            };
            quadrupedDirectionNames = new string[]
            {
                "Le",
                "Rt",
                "Pr",
                "Di",
                "Pa",
                "Pl",
                "Cr",
                "Cd",
                "D",
                "V",
                "R",
                "Cd",
                "M",
                "L"
            };
            threadCount = 1;
            productName = "WelroVo";
            implementationUid = "";
            implementationName = "";
            myImplementationUid = "1.2.826.0.1.3680043.1.2.200." + FileVersion;
            minFontSize = 8f;
            objectIdGenerator = new ObjectIDGenerator();
            usePerformanceCounters = false;
            lockGdiOperations = false;
            defaultFFmpegFilter = "yadif=deint=interlaced";
            // Pooled frame buffers are shared by all threads, and their users (GetRawFrame, the
            // byte/ushort converters, the decoders) take the whole array as the frame, so only an
            // array of exactly the asked length may be handed out again.
            reuseOnlyExactArraySize = true;
            reUseArrays = true;
            failOnSuspiciousPreamble = false;
            preambleFileSignatures = new List<FileSignature>
            {
                FileSignature.MZ,
                FileSignature.ZM,
                FileSignature.ELF,
                FileSignature.PE,
                FileSignature.Hunk,
                FileSignature.Zip,
                FileSignature.Rar,
                FileSignature.Bz2,
                FileSignature.JavaClass,
                FileSignature.MachO_32,
                FileSignature.MachO_64,
                FileSignature.MachOReverse_32,
                FileSignature.MachOReverse_64,
                FileSignature.Tar,
                FileSignature.Zip_7z,
                FileSignature.Xar,
                FileSignature.Xz,
                FileSignature.MSCabinet,
                FileSignature.Deb,
                FileSignature.Lua,
                FileSignature.Zst
            };
            preserveDoublePrecision = false;
            enable10BitDisplay = false;
            jpipInitialSize = 1024;
            descriptionAsSerializationTag = false;
            hologicCompressedDataAttributeElements = new List<ushort>
            {
                4112,
                4113
            };

            // Everything in this block shares one try. An exception, for instance from
            // DetectPlatform on an unrecognised OS, skips the remaining assignments in it,
            // including the container check.
            try
            {
                Task.Run(new Action(CDataDict.InitializeDictionary));
                // Started on the thread pool and not awaited; the list it returns is discarded
                // here.
                Task.Run(new Func<List<string>>(MachineIdProvider.LoadMachineIds));
                CDataDict.InitializeDictionary();
                FlushLevel = LogLevel.ERROR;
                randomSource = new Random();
                regStrings = new Dictionary<string, string>();
                regWords = new Dictionary<string, int>();
                PreferredBitmapMode = ViewerMode.Default;
                uidNames = new Dictionary<string, string>();
                deidentifyInLog = new List<Keyword>();
                // Registers the code-page encodings so Encoding.GetEncoding can return legacy
                // single- and multi-byte code pages on .NET Core, where only a few encodings are
                // built in.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // Replaces the initial value of 1, so by default GetTaskScheduler runs tasks
                // inline only on a single-processor machine.
                threadCount = Environment.ProcessorCount;
                platform = DetectPlatform();
                string inContainer = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER");
                // The comparison is case-sensitive and only the exact text "true" counts; "True",
                // "1" or an unset variable all leave RunningInDocker false.
                RunningInDocker = inContainer != null && inContainer.Equals("true");
            }
            catch (Exception exception)
            {
                DicomLogger.LogExceptionChain(null, exception, "DicomGlobal static constructor: general");
            }

            try
            {
                // Runs before LoadUidNames and the config file, so anything run afterwards finds
                // the default groups and transfer syntaxes already in place.
                LoadSopClassGroups();
            }
            catch (Exception exception)
            {
                DicomLogger.LogExceptionChain(null, exception, "DicomGlobal static constructor: LoadSOPGroups");
            }

            try
            {
                // If two reflected fields hold the same UID value, Dictionary.Add throws and this
                // step ends, keeping only the names added up to that point.
                LoadUidNames();
            }
            catch (Exception exception)
            {
                DicomLogger.LogExceptionChain(null, exception, "DicomGlobal static constructor: LoadUIDs");
            }

            try
            {
                LoadConfigFile();
            }
            catch (Exception exception)
            {
                DicomLogger.LogExceptionChain(null, exception, "DicomGlobal static constructor: LoadConfigFile");
            }

            // Unlike the steps around it, this call is not wrapped in a try, so an exception here
            // escapes the static constructor and the type fails to initialize. It runs after the
            // config file so that dsAndIsAsStrings reflects any settings already stored.
            LoadRegistrySettings();

            try
            {
                // Both events point at OnShutdown, so the flag is set by whichever comes first;
                // setting it a second time has no further effect.
                AppDomain.CurrentDomain.DomainUnload += OnShutdown;
                AppDomain.CurrentDomain.ProcessExit += OnShutdown;
            }
            catch (Exception exception)
            {
                DicomLogger.LogExceptionChain(null, exception, "DicomGlobal static constructor : end section");
            }

            // Plain UID strings, assigned after the shutdown hooks; DefaultSOPClasses exposes them
            // through a read-only wrapper.
            sopClassList = new List<string>
            {
                "1.2.840.10008.1.1",
                "1.2.840.10008.5.1.4.1.1.1",
                "1.2.840.10008.5.1.4.1.1.1.1",
                "1.2.840.10008.5.1.4.1.1.1.1.1",
                "1.2.840.10008.5.1.4.1.1.1.2",
                "1.2.840.10008.5.1.4.1.1.1.2.1",
                "1.2.840.10008.5.1.4.1.1.1.3",
                "1.2.840.10008.5.1.4.1.1.1.3.1",
                "1.2.840.10008.5.1.4.1.1.104.1",
                "1.2.840.10008.5.1.4.1.1.11.1",
                "1.2.840.10008.5.1.4.1.1.11.2",
                "1.2.840.10008.5.1.4.1.1.11.3",
                "1.2.840.10008.5.1.4.1.1.11.4",
                "1.2.840.10008.5.1.4.1.1.12.1",
                "1.2.840.10008.5.1.4.1.1.12.2",
                "1.2.840.10008.5.1.4.1.1.128",
                "1.2.840.10008.5.1.4.1.1.2",
                "1.2.840.10008.5.1.4.1.1.2.1",
                "1.2.840.10008.5.1.4.1.1.20",
                "1.2.840.10008.5.1.4.1.1.3",
                "1.2.840.10008.5.1.4.1.1.3.1",
                "1.2.840.10008.5.1.4.1.1.4",
                "1.2.840.10008.5.1.4.1.1.4.1",
                "1.2.840.10008.5.1.4.1.1.4.2",
                "1.2.840.10008.5.1.4.1.1.6",
                "1.2.840.10008.5.1.4.1.1.6.1",
                "1.2.840.10008.5.1.4.1.1.7",
                "1.2.840.10008.5.1.4.1.1.7.1",
                "1.2.840.10008.5.1.4.1.1.7.2",
                "1.2.840.10008.5.1.4.1.1.7.3",
                "1.2.840.10008.5.1.4.1.1.77.1.1",
                "1.2.840.10008.5.1.4.1.1.77.1.2",
                "1.2.840.10008.5.1.4.1.1.77.1.3",
                "1.2.840.10008.5.1.4.1.1.77.1.4",
                "1.2.840.10008.5.1.4.1.1.77.1.4.1",
                "1.2.840.10008.5.1.4.1.1.88.11",
                "1.2.840.10008.5.1.4.1.1.88.2",
                "1.2.840.10008.5.1.4.1.1.88.22",
                "1.2.840.10008.5.1.4.1.1.88.3",
                "1.2.840.10008.5.1.4.1.1.88.33",
                "1.2.840.10008.5.1.4.1.1.88.4",
                "1.2.840.10008.5.1.4.1.1.88.40",
                "1.2.840.10008.5.1.4.1.1.88.50",
                "1.2.840.10008.5.1.4.1.1.88.59",
                "1.2.840.10008.5.1.4.1.1.88.65"
            };
        }

        /// <summary>
        /// Its signature matches EventHandler, so the same method can be attached to both the
        /// DomainUnload and ProcessExit events.
        /// </summary>
        private static void OnShutdown(object sender, EventArgs e)
        {
            shutdownRequested = true;
        }
        #endregion

        #region Registry values changed

        /// <summary>
        /// Raised first thing in LoadRegistrySettings, which every SetRegWord and SetRegString call
        /// triggers.
        /// </summary>
        internal static event Action RegValuesChangedEvent;

        /// <summary>
        /// Notifies listeners that the registry values have changed and reloads the cached settings.
        /// </summary>
        internal static void LoadRegistrySettings()
        {
            // Copied to a local so that a subscriber removed on another thread between the null
            // check and the call cannot leave a null delegate to invoke.
            Action action = RegValuesChangedEvent;
            if (action != null)
            {
                action();
            }
            // Read after the event fires, so subscribers still see the previous dsAndIsAsStrings
            // value. The default of 1 makes it true unless a word of 0 or less is stored; for
            // example, SetRegWord("DSandISAsStrings", 0) turns it off.
            dsAndIsAsStrings = GetRegWord("DSandISAsStrings", 1) > 0;
        }
        #endregion

        #region Random colours

        internal static Color RandomColour()
        {
            // Next(256) yields 0 to 255 for each channel, and this overload of FromArgb makes the
            // colour fully opaque.
            return Color.FromArgb(randomSource.Next(256), randomSource.Next(256), randomSource.Next(256));
        }
        #endregion

        #region Dictionary
        /// <summary>
        /// Returns a Keyword built from a group and element given as hexadecimal strings
        /// </summary>
        /// <param name="group">The group number as a string</param>
        /// <param name="element">The element number as a string</param>
        /// <returns>
        /// A <see cref="Keyword">Keyword</see>.
        /// </returns>
        public static Keyword Keyword(string group, string element)
        {
            // Spaces and dots are trimmed only at the ends before the text is parsed as hex. So "
            // 0010." and "0020" give group 0x0010, element 0x0020 and keyword 0x00100020. Text
            // that isn't hex throws FormatException, and a value above FFFF throws
            // OverflowException.
            return Keyword(
                Convert.ToUInt16(group.Trim(new char[] { ' ', '.' }), 16),
                Convert.ToUInt16(element.Trim(new char[] { ' ', '.' }), 16));
        }

        /// <summary>
        /// Returns a Keyword built from a group and element number
        /// </summary>
        /// <param name="Group">The group number</param>
        /// <param name="Element">The element number</param>
        /// <returns>
        /// A <see cref="Keyword">Keyword</see>.
        /// </returns>
        public static Keyword Keyword(ushort Group, ushort Element)
        {
            // The ushorts are promoted to int, so a group of 0x8000 or more shifts into the sign
            // bit; the cast to uint keeps the same 32 bits in the default unchecked context.
            // Example: group 0x7FE0 and element 0x0010 give 0x7FE00010.
            return (Keyword)(uint)((Group << 16) + Element);
        }

        /// <summary>
        /// Returns the group part of a <see cref="Keyword">Keyword</see>
        /// </summary>
        /// <param name="keyword">The <see cref="Keyword">Keyword</see></param>
        /// <returns>
        /// A <see cref="UInt16">UInt16</see>.
        /// </returns>
        public static ushort KeywordGroup(Keyword keyword)
        {
            // Shifts the top 16 bits down, so 0x7FE00010 gives 0x7FE0.
            return (ushort)((uint)keyword >> 16);
        }

        /// <summary>
        /// Returns the element part of a <see cref="Keyword">Keyword</see>
        /// </summary>
        /// <param name="keyword">The <see cref="Keyword">Keyword</see></param>
        /// <returns>
        /// A <see cref="UInt16">UInt16</see>.
        /// </returns>
        public static ushort KeywordElement(Keyword keyword)
        {
            // Masks off the group, so 0x7FE00010 gives 0x0010.
            return (ushort)((uint)keyword & ElementMask);
        }

        /// <summary>
        /// Returns a string tag "xxxx,xxxx" for the supplied keyword
        /// </summary>
        /// <param name="keyword">The <see cref="Keyword">Keyword</see></param>
        /// <param name="separator">The separator string to place between the group and element</param>
        /// <returns>
        /// A <see cref="String">String</see>
        /// </returns>
        public static string KeywordTag(Keyword keyword, string separator = ",")
        {
            // X4 pads each half to four upper-case hex digits, so keyword 0x00100020 with the
            // default separator gives "0010,0020", and with separator "" gives "00100020".
            return string.Format("{0:X4}{1}{2:X4}", KeywordGroup(keyword), separator, KeywordElement(keyword));
        }
        #endregion

        #region Config file options

        /// <summary>
        /// The current global flush level
        /// </summary>
        public static LogLevel FlushLevel
        {
            get
            {
                return flushLevel;
            }
            set
            {
                flushLevel = value;
            }
        }

        /// <summary>
        /// The default read behaviour for a DicomObject
        /// </summary>
        public static ReadBehaviours DefaultReadBehaviour
        {
            get
            {
                return defaultReadBehaviour;
            }
            set
            {
                defaultReadBehaviour = value;
            }
        }

        /// <summary>
        /// The default write behaviours for a DicomObject
        /// </summary>
        public static WriteBehaviours DefaultWriteBehaviour
        {
            get
            {
                return defaultWriteBehaviour;
            }
            set
            {
                defaultWriteBehaviour = value;
            }
        }
        #endregion

        #region Simple operations on Keywords

        /// <summary>
        /// Ignore the element with the given Keyword
        /// </summary>
        /// <param name="Group">The group part of a <see cref="Keyword">Keyword</see></param>
        /// <param name="Element">The element part of a <see cref="Keyword">Keyword</see></param>
        public static void IgnoreAttribute(int Group, int Element)
        {
            // The int arguments are cast to ushort without any check, so only their low 16 bits
            // count; an element of 0x10010 is treated as 0x0010.
            uint tag = DicomAttribute.CombineTag((ushort)Group, (ushort)Element);
            // The contains-then-add pair runs under the list's lock, so two threads ignoring the
            // same tag together still store it only once.
            lock (ignoredAttributes)
            {
                if (ignoredAttributes.Contains(tag))
                {
                    return;
                }
                ignoredAttributes.Add(tag);
            }
        }
        #endregion

        #region Threading
        /// <summary>
        /// A thread count of 0 means use ThreadCount. Exactly 1 returns an InlineTaskScheduler that
        /// runs each task on the calling thread, and any other value, including a negative one,
        /// returns the current scheduler. Example: with ThreadCount set to 1, GetTaskScheduler()
        /// returns the inline scheduler.
        /// </summary>
        internal static TaskScheduler GetTaskScheduler(int threads = 0)
        {
            if (threads == 0)
            {
                threads = ThreadCount;
            }
            if (threads == 1)
            {
                return new InlineTaskScheduler();
            }
            return TaskScheduler.Current;
        }

        /// <summary>
        /// Obtains or sets the default number of threads to use to perform threading operations.
        /// </summary>
        public static int ThreadCount
        {
            get
            {
                return threadCount;
            }
            set
            {
                threadCount = value;
                // Each change is logged at PROFILE level together with the new value.
                DicomLogger.LogMessage(null, LogLevel.PROFILE, "ThreadCount = " + value.ToString());
            }
        }

        /// <summary>
        /// Runs every task synchronously on the thread that schedules it, which gives
        /// single-threaded behaviour to code written against tasks.
        /// </summary>
        internal class InlineTaskScheduler : TaskScheduler
        {
            protected override IEnumerable<Task> GetScheduledTasks()
            {
                // Nothing ever waits in a queue, because QueueTask runs each task at once, so
                // there are no scheduled tasks to report.
                return Enumerable.Empty<Task>();
            }

            protected override void QueueTask(Task task)
            {
                // Running the task here instead of queuing it means that starting a task blocks
                // the caller until the task body finishes.
                TryExecuteTask(task);
            }

            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            {
                // Always reports true, so a caller waiting on the task treats it as already run
                // inline.
                TryExecuteTask(task);
                return true;
            }
        }
        #endregion

        /// <summary>
        /// If a keyword (or its element) is in this collection, then its value will not be written to log files
        /// </summary>
        public static List<Keyword> DeidentifyInLog
        {
            // Returns the live list, so callers add or remove keywords on it directly.
            get
            {
                return deidentifyInLog;
            }
        }

        #region Private functions

        /// <summary>
        /// Checks Windows, Linux, FreeBSD and macOS in that order, mapping FreeBSD to Linux. The
        /// Mono check is reached only when none of those match, and any other platform throws
        /// DicomException 701 carrying the platform name.
        /// </summary>
        private static WorkingPlatform DetectPlatform()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return WorkingPlatform.Windows;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return WorkingPlatform.Linux;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
            {
                return WorkingPlatform.Linux;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return WorkingPlatform.Mac;
            }
            if (Type.GetType("Mono.Runtime") != null)
            {
                return WorkingPlatform.Mono;
            }
            throw new DicomException(701, Environment.OSVersion.Platform.ToString());
        }

        /// <summary>
        /// Uses reflection over six types in the UIDs namespace and maps each public field's value,
        /// as text, to the field's name. A missing type makes GetType return null and the next call
        /// throw; both that and a duplicate value stop the loop, keeping the entries added so far.
        /// </summary>
        private static void LoadUidNames()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string[] typeNames = new string[]
            {
                "ApplicationContexts",
                "FramesOfReference",
                "MetaSOPClasses",
                "SOPClasses",
                "TransferSyntaxes",
                "WellKnownInstances"
            };
            for (int i = 0; i < typeNames.Length; i++)
            {
                string typeName = typeNames[i];
                // Type names are built from this class's namespace, so moving DicomGlobal to
                // another namespace would break the lookup.
                FieldInfo[] fields = executingAssembly.GetType(typeof(DicomGlobal).Namespace + ".UIDs." + typeName).GetFields();
                for (int j = 0; j < fields.Length; j++)
                {
                    FieldInfo fieldInfo = fields[j];
                    // GetValue(null) reads a static field; an instance field, or a field holding
                    // null, throws here.
                    uidNames.Add(fieldInfo.GetValue(null).ToString(), fieldInfo.Name);
                }
            }
        }
        #endregion

        #region Timed method invocation

        internal delegate void MilliSecondHandler(int ticks);

        /// <summary>
        /// Occurs every time the millisecond timer ticks, passing the elapsed tick count.
        /// </summary>
        internal static event MilliSecondHandler MilliSecondEvent;

        /// <summary>
        /// Matches the TimerCallback signature and ignores state. Each call adds one to the counter
        /// and passes the new count to subscribers, so the count only equals milliseconds if the
        /// timer fires once per millisecond.
        /// </summary>
        internal static void OnMilliSecondTimer(object state)
        {
            milliSecondTicks++;
            MilliSecondEvent?.Invoke(milliSecondTicks);
        }

        /// <summary>
        /// Returns the raw count of timer callbacks, not time read from a clock.
        /// </summary>
        internal static int ElapsedMillseconds
        {
            get
            {
                return milliSecondTicks;
            }
        }
        #endregion

        #region Change UID

        public static event ChangeUidHandler OnChangeUid;

        /// <summary>
        /// When a handler is attached, it alone decides NewUID and AllowChange, and suggestedUid is
        /// ignored. With no handler, a non-blank suggestion is placed in NewUID, while a blank or
        /// whitespace suggestion leaves the args as constructed. The result is NewUID when
        /// AllowChange is true, otherwise null.
        /// </summary>
        internal static string RaiseChangeUid(DicomDataSet dataSet, ChangeUidReason reason, string originalUid, object context, string suggestedUid = "")
        {
            ChangeUidArgs changeUidArgs = new ChangeUidArgs(dataSet, reason, originalUid, context);
            if (OnChangeUid != null)
            {
                OnChangeUid(changeUidArgs);
            }
            else if (!string.IsNullOrWhiteSpace(suggestedUid))
            {
                changeUidArgs.NewUID = suggestedUid;
            }
            if (changeUidArgs.AllowChange)
            {
                return changeUidArgs.NewUID;
            }
            return null;
        }
        #endregion

        #region Global settings

        public static bool ShowTextBoxForPresentationStates
        {
            get
            {
                return showTextBoxForPresentationStates;
            }
            set
            {
                showTextBoxForPresentationStates = value;
            }
        }

        public static int MaximumNesting
        {
            get
            {
                return maximumNesting;
            }
            set
            {
                maximumNesting = value;
            }
        }

        /// <summary>
        /// The current log file being written to if any
        /// </summary>
        public static string CurrentLogFileName
        {
            get
            {
                return logFilePath;
            }
        }

        public static AddressFamily DefaultIpAddressFamily
        {
            get
            {
                return defaultIpAddressFamily;
            }
            set
            {
                defaultIpAddressFamily = value;
            }
        }

        public static TimeSpan DisplayCacheTime
        {
            get
            {
                return displayCacheTime;
            }
            set
            {
                displayCacheTime = value;
            }
        }

        public static IColourConverter ColourConverter
        {
            get
            {
                return colourConverter;
            }
            set
            {
                colourConverter = value;
            }
        }

        public static bool RenderException
        {
            get
            {
                return renderException;
            }
            set
            {
                renderException = value;
            }
        }

        public static DateTime ValidDateMin
        {
            get
            {
                return validDateMin;
            }
            set
            {
                validDateMin = value;
            }
        }

        public static DateTime ValidDateMax
        {
            get
            {
                return validDateMax;
            }
            set
            {
                validDateMax = value;
            }
        }

        public static DateTime MinimumDateTime
        {
            get
            {
                return minimumDateTime;
            }
            set
            {
                minimumDateTime = value;
            }
        }

        public static DateTime MaximumDateTime
        {
            get
            {
                return maximumDateTime;
            }
            set
            {
                maximumDateTime = value;
            }
        }

        public static string DefaultCharacterSet
        {
            get
            {
                return defaultCharacterSet;
            }
            set
            {
                defaultCharacterSet = value;
            }
        }

        public static bool Assume2022Escapes
        {
            get
            {
                return assume2022Escapes;
            }
            set
            {
                assume2022Escapes = value;
            }
        }

        /// <summary>
        /// Backed by the "DisableMemoryMapping" reg word rather than a field. Any stored value
        /// above 0 reads as true, and setting writes 1 or 0, which also reloads the settings.
        /// </summary>
        public static bool CloseFilesAfterReading
        {
            get
            {
                return GetRegWord("DisableMemoryMapping", 0) > 0;
            }
            set
            {
                SetRegWord("DisableMemoryMapping", value ? 1 : 0);
            }
        }

        /// <summary>
        /// Stored as a reg word and 60 when unset. Each set goes through SetRegWord, so it is
        /// logged and raises RegValuesChangedEvent.
        /// </summary>
        public static int Timeout
        {
            get
            {
                return GetRegWord("Timeout", 60);
            }
            set
            {
                SetRegWord("Timeout", value);
            }
        }

        /// <summary>
        /// Reads as true when the reg word is absent, because the default passed is 1.
        /// </summary>
        public static bool MoveTimesOut
        {
            get
            {
                return GetRegWord("MoveTimesOut", 1) > 0;
            }
            set
            {
                SetRegWord("MoveTimesOut", value ? 1 : 0);
            }
        }

        /// <summary>
        /// Also defaults to true through a default of 1; only a stored value of 0 or less turns it
        /// off.
        /// </summary>
        public static bool ChangeLossyUIDs
        {
            get
            {
                return GetRegWord("ChangeLossyUIDs", 1) > 0;
            }
            set
            {
                SetRegWord("ChangeLossyUIDs", value ? 1 : 0);
            }
        }

        /// <summary>
        /// Returns 65536 when no "MaxPDU" word is stored; setting it goes through SetRegWord like
        /// the other reg-backed properties.
        /// </summary>
        public static int MaximumPDUSize
        {
            get
            {
                return GetRegWord("MaxPDU", 65536);
            }
            set
            {
                SetRegWord("MaxPDU", value);
            }
        }
        #endregion

        #region File checks

        /// <summary>
        /// Checks whether the file starts with an encrypted (enveloped) data signature.
        /// </summary>
        public static bool IsEncrypted(string Filename)
        {
            // A fixed byte prefix compared with the start of the file; only its length and
            // contents matter to this method.
            byte[] signature = new byte[] { 48, 128, 6, 9, 42, 134, 72, 134, 247, 13, 1, 7, 3 };
            byte[] header = DicomMediaUtilities.CreateByteArray(signature.Length);
            using (FileStream fileStream = File.OpenRead(Filename))
            {
                // File.OpenRead throws if the file is missing or cannot be opened, and the file is
                // closed before the bytes are compared.
                fileStream.Read(header, 0, signature.Length);
            }
            // Any mismatching byte returns false at once; true requires every position to match.
            for (int i = 0; i < signature.Length; i++)
            {
                if (header[i] != signature[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks whether the stream holds a DICOM part 10 file, restoring the position of seekable streams.
        /// </summary>
        public static bool IsDICOM(Stream stream)
        {
            // Skips the 128-byte preamble, checks the four-byte prefix, then checks that the next
            // eight bytes equal a fixed element header. A seekable stream goes back to its
            // starting position on both outcomes. A non-seekable stream is left 132 or 140 bytes
            // further on, since skipped bytes can't be put back.
            bool result;
            try
            {
                long position = 0L;
                // Seeks to absolute offset 128, not 128 bytes past the current position, so the
                // check expects the file to start at position 0 of the stream.
                if (stream.CanSeek)
                {
                    position = stream.Position;
                    stream.Position = 128L;
                }
                else
                {
                    // Without seeking, the preamble is read and discarded instead.
                    byte[] preamble = new byte[128];
                    stream.Read(preamble, 0, 128);
                }
                byte[] prefix = new byte[4];
                stream.Read(prefix, 0, 4);
                // The fixed four-byte prefix expected at offset 128; any mismatch means the stream
                // is not treated as DICOM.
                if (prefix[0] != 68 || prefix[1] != 73 || prefix[2] != 67 || prefix[3] != 77)
                {
                    if (stream.CanSeek)
                    {
                        stream.Position = position;
                    }
                    return false;
                }
                byte[] header = new byte[8];
                stream.Read(header, 0, 8);
                if (stream.CanSeek)
                {
                    stream.Position = position;
                }
                // The eight bytes are compared against fixed values. The position has already been
                // restored, so the result doesn't depend on where the stream is left.
                result = header[0] == 2 && header[1] == 0 && header[2] == 0 && header[3] == 0
                    && header[4] == 85 && header[5] == 76 && header[6] == 4 && header[7] == 0;
            }
            catch
            {
                // Any exception closes the stream and returns false, so the caller cannot use that
                // stream afterwards.
                stream.Close();
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Opens the file read-only and closes it after the check. A missing file throws from the
        /// FileStream constructor, which sits outside IsDICOM's try, instead of returning false.
        /// </summary>
        public static bool IsDICOM(string Filename)
        {
            using (FileStream fileStream = new FileStream(Filename, FileMode.Open, FileAccess.Read))
            {
                return IsDICOM(fileStream);
            }
        }
        #endregion

        #region Validate Fragments

        /// <summary>
        /// Occurs when a lossless compression set of encapsulated pixel data 
        /// fragments is being decompressed. Use this call to validate that the
        /// new set of fragments compresses back to the same data as the original
        /// encapsulated pixel data. If the data is different then it means that
        /// there has been a bug in the codec that has resulted in the decompression.
        /// </summary>
        public static event Action<ValidateFragmentsArgs> ValidateFragments;

        /// <summary>
        /// Hands the current subscribers to the writer only when there are any, so no validation
        /// work happens without a handler.
        /// </summary>
        internal static void RaiseValidateFragments(EncapsulatedFrameWriter writer, DicomDataSet dataSet)
        {
            if (ValidateFragments != null)
            {
                writer.ValidateFragments(ValidateFragments, dataSet);
            }
        }

        /// <summary>
        /// Is any function hooked onto <see cref="ValidateFragments"/>
        /// </summary>
        internal static bool ValidateFragmentsSet
        {
            get
            {
                return ValidateFragments != null;
            }
        }
        #endregion

        #region SOP Class Groups

        /// <summary>
        /// Creates an empty list for a group on first use, so the accessors below never fail on a
        /// missing key; the lock on the dictionary keeps two threads from both adding the same
        /// group.
        /// </summary>
        private static void EnsureGroup(Dictionary<SOPClassGroups, List<string>> groups, SOPClassGroups group)
        {
            lock (groups)
            {
                if (!groups.ContainsKey(group))
                {
                    groups.Add(group, new List<string>());
                }
            }
        }

        /// <summary>
        /// Obtains a List of SOP Classes for the particular SOPClassGroup.
        /// </summary>
        /// <param name="Group">The group of SOPClasses</param>
        /// <returns>
        /// A list giving the UID of each SOP Class.
        /// </returns>
        public static List<string> SOPClassGroup(SOPClassGroups Group)
        {
            // Returns the live list, so any change the caller makes alters the shared group.
            EnsureGroup(sopClassGroups, Group);
            return sopClassGroups[Group];
        }

        /// <exclude />
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static object DebugMethod(string MethodName, params object[] Args)
        {
            // Only one method name is supported; any other throws DicomException 739, and a wrong
            // argument count throws 738.
            if (MethodName != "ActualFrameCount")
            {
                throw new DicomException(739, MethodName);
            }
            if (Args.Length != 1)
            {
                throw new DicomException(738);
            }
            // Accepts either a data set or an image renderer, in which case the renderer's data
            // set is used; anything else, or a renderer without a data set, throws 738.
            DicomDataSet dicomDataSet = Args[0] as DicomDataSet;
            if (dicomDataSet == null)
            {
                ImageRenderer renderer = Args[0] as ImageRenderer;
                if (renderer != null)
                {
                    dicomDataSet = renderer.DataSet;
                }
            }
            if (dicomDataSet == null)
            {
                throw new DicomException(738);
            }
            return dicomDataSet.ActualFrameCount;
        }

        public static List<string> OfferedTransferSyntaxes(SOPClassGroups Group)
        {
            EnsureGroup(offeredTransferSyntaxes, Group);
            // Same lazy creation and live-list behaviour as SOPClassGroup, applied to the offered
            // lists.
            return offeredTransferSyntaxes[Group];
        }

        public static List<string> AcceptedTransferSyntaxes(SOPClassGroups Group)
        {
            EnsureGroup(acceptedTransferSyntaxes, Group);
            // Same as OfferedTransferSyntaxes, applied to the accepted lists.
            return acceptedTransferSyntaxes[Group];
        }

        public static SOPClassGroups FindGroup(string UID)
        {
            // Returns the first group whose list contains the UID; UIDs not found in any group
            // fall back to Services.
            foreach (KeyValuePair<SOPClassGroups, List<string>> current in sopClassGroups)
            {
                if (current.Value.Contains(UID))
                {
                    return current.Key;
                }
            }
            return SOPClassGroups.Services;
        }

        /// <summary>
        /// Removes the UID from every group before adding it, so it moves instead of being listed
        /// twice. For example, adding a class already in Images8Bit to Images16Bit leaves it only
        /// in Images16Bit.
        /// </summary>
        public static void AddToSOPClassGroup(SOPClassGroups Group, UID SOPClass)
        {
            foreach (List<string> list in sopClassGroups.Values)
            {
                list.Remove(SOPClass);
            }
            EnsureGroup(sopClassGroups, Group);
            sopClassGroups[Group].Add(SOPClass);
        }

        public static void RemoveFromSOPClassGroup(SOPClassGroups Group, UID SOPClass)
        {
            EnsureGroup(sopClassGroups, Group);
            // Removing a UID that isn't listed does nothing, because List.Remove just returns
            // false.
            sopClassGroups[Group].Remove(SOPClass.Value);
        }

        public static void ClearSOPClassGroup(SOPClassGroups Group)
        {
            EnsureGroup(sopClassGroups, Group);
            // Empties the list in place, so any reference obtained earlier from SOPClassGroup sees
            // it empty too.
            sopClassGroups[Group].Clear();
        }

        public static void AddToAcceptedTransferSyntaxes(SOPClassGroups Group, UID TransferSyntax)
        {
            EnsureGroup(acceptedTransferSyntaxes, Group);
            // Checked first so that each transfer syntax appears only once per group.
            if (!acceptedTransferSyntaxes[Group].Contains(TransferSyntax.Value))
            {
                acceptedTransferSyntaxes[Group].Add(TransferSyntax.Value);
            }
        }

        public static void RemoveFromAcceptedTransferSyntaxes(SOPClassGroups Group, UID TransferSyntax)
        {
            EnsureGroup(acceptedTransferSyntaxes, Group);
            acceptedTransferSyntaxes[Group].Remove(TransferSyntax.Value);
        }

        public static void ClearAcceptedTransferSyntaxes(SOPClassGroups Group)
        {
            EnsureGroup(acceptedTransferSyntaxes, Group);
            acceptedTransferSyntaxes[Group].Clear();
        }

        public static void AddToOfferedTransferSyntaxes(SOPClassGroups Group, UID TransferSyntax)
        {
            EnsureGroup(offeredTransferSyntaxes, Group);
            // Same duplicate check as for the accepted lists.
            if (!offeredTransferSyntaxes[Group].Contains(TransferSyntax.Value))
            {
                offeredTransferSyntaxes[Group].Add(TransferSyntax.Value);
            }
        }

        public static void RemoveFromOfferedTransferSyntaxes(SOPClassGroups Group, UID TransferSyntax)
        {
            EnsureGroup(offeredTransferSyntaxes, Group);
            offeredTransferSyntaxes[Group].Remove(TransferSyntax.Value);
        }

        public static void ClearOfferedTransferSyntaxes(SOPClassGroups Group)
        {
            EnsureGroup(offeredTransferSyntaxes, Group);
            // Clears in place, so lists returned earlier by OfferedTransferSyntaxes become empty
            // as well.
            offeredTransferSyntaxes[Group].Clear();
        }

        /// <summary>
        /// Sorts every public static UID in SOPClasses into the group given by its Type, then
        /// writes the default transfer syntax lists, appending directly because the lists start
        /// empty. Offered lists hold only uncompressed syntaxes plus lossless JPEG or RLE. The 8-
        /// and 16-bit image groups also accept JPEG Extended and JPEG 2000 Lossy, and 8-bit
        /// additionally accepts JPEG Baseline. So those lossy syntaxes are taken in but never
        /// proposed.
        /// </summary>
        private static void LoadSopClassGroups()
        {
            // These two classes are forced into ImplicitVrOnly, whose lists hold implicit VR
            // little endian alone.
            List<string> implicitOnly = new List<string>
            {
                SOPClasses.RTDose,
                SOPClasses.RTStructureSet
            };
            FieldInfo[] fields = typeof(SOPClasses).GetFields(BindingFlags.Static | BindingFlags.Public);
            for (int i = 0; i < fields.Length; i++)
            {
                // Each field is expected to hold a UID; a field of another type gives null, the
                // next line throws, and the step ends before any transfer syntax is set.
                UID uID = fields[i].GetValue(null) as UID;
                // The UID's Type number is cast straight to the group enum, so the two numberings
                // must line up.
                SOPClassGroups sOPClassGroups = (SOPClassGroups)uID.Type;
                if (implicitOnly.Contains(uID.Value))
                {
                    sOPClassGroups = SOPClassGroups.ImplicitVrOnly;
                }
                // Goes through AddToSOPClassGroup so that a UID listed twice in SOPClasses still
                // ends up in one group only.
                AddToSOPClassGroup(sOPClassGroups, (UID)uID.Value);
            }
            OfferedTransferSyntaxes(SOPClassGroups.Services).Add(TransferSyntaxes.ExplicitVRLittleEndian);
            OfferedTransferSyntaxes(SOPClassGroups.Services).Add(TransferSyntaxes.ImplicitVRLittleEndian);
            AcceptedTransferSyntaxes(SOPClassGroups.Services).Add(TransferSyntaxes.ExplicitVRLittleEndian);
            AcceptedTransferSyntaxes(SOPClassGroups.Services).Add(TransferSyntaxes.ImplicitVRLittleEndian);
            OfferedTransferSyntaxes(SOPClassGroups.NonImageObjects).Add(TransferSyntaxes.ExplicitVRLittleEndian);
            OfferedTransferSyntaxes(SOPClassGroups.NonImageObjects).Add(TransferSyntaxes.ImplicitVRLittleEndian);
            AcceptedTransferSyntaxes(SOPClassGroups.NonImageObjects).Add(TransferSyntaxes.ExplicitVRLittleEndian);
            AcceptedTransferSyntaxes(SOPClassGroups.NonImageObjects).Add(TransferSyntaxes.ImplicitVRLittleEndian);
            OfferedTransferSyntaxes(SOPClassGroups.Images32Bit).Add(TransferSyntaxes.ExplicitVRLittleEndian);
            OfferedTransferSyntaxes(SOPClassGroups.Images32Bit).Add(TransferSyntaxes.ImplicitVRLittleEndian);
            OfferedTransferSyntaxes(SOPClassGroups.Images32Bit).Add(TransferSyntaxes.RLELossless);
            AcceptedTransferSyntaxes(SOPClassGroups.Images32Bit).Add(TransferSyntaxes.ExplicitVRLittleEndian);
            AcceptedTransferSyntaxes(SOPClassGroups.Images32Bit).Add(TransferSyntaxes.ImplicitVRLittleEndian);
            AcceptedTransferSyntaxes(SOPClassGroups.Images32Bit).Add(TransferSyntaxes.RLELossless);
            OfferedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.ExplicitVRLittleEndian);
            OfferedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.ImplicitVRLittleEndian);
            OfferedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.JPEGLossless);
            OfferedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.JPEGLosslessFirstOrder);
            OfferedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.RLELossless);
            AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.ExplicitVRLittleEndian);
            AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.ImplicitVRLittleEndian);
            AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.JPEGLossless);
            AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.JPEGLosslessFirstOrder);
            AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.RLELossless);
            AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.JPEGExtended);
            AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.JPEG2000Lossless);
            AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.JPEG2000Lossy);
            OfferedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.ExplicitVRLittleEndian);
            OfferedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.ImplicitVRLittleEndian);
            OfferedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.JPEGLossless);
            OfferedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.JPEGLosslessFirstOrder);
            OfferedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.RLELossless);
            AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.ExplicitVRLittleEndian);
            AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.ImplicitVRLittleEndian);
            AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.JPEGLossless);
            AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.JPEGLosslessFirstOrder);
            AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.RLELossless);
            AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.JPEGExtended);
            AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.JPEGBaseline);
            AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.JPEG2000Lossless);
            AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.JPEG2000Lossy);
            OfferedTransferSyntaxes(SOPClassGroups.Images1Bit).Add(TransferSyntaxes.ExplicitVRLittleEndian);
            OfferedTransferSyntaxes(SOPClassGroups.Images1Bit).Add(TransferSyntaxes.ImplicitVRLittleEndian);
            AcceptedTransferSyntaxes(SOPClassGroups.Images1Bit).Add(TransferSyntaxes.ExplicitVRLittleEndian);
            AcceptedTransferSyntaxes(SOPClassGroups.Images1Bit).Add(TransferSyntaxes.ImplicitVRLittleEndian);
            OfferedTransferSyntaxes(SOPClassGroups.ImplicitVrOnly).Add(TransferSyntaxes.ImplicitVRLittleEndian);
            AcceptedTransferSyntaxes(SOPClassGroups.ImplicitVrOnly).Add(TransferSyntaxes.ImplicitVRLittleEndian);
            try
            {
                // Looks for the FFmpeg adapter assembly. If it is absent, a warning is logged and
                // the method returns, so no MPEG syntax is offered or accepted.
                Assembly assembly = DicomMediaUtilities.ResolveAssembly("MpegLibraryLocation", "FFmpeg.Adapter", "FFmpeg", false);
                if (assembly == null)
                {
                    DicomLogger.LogMessage(null, LogLevel.WARNING, "MPEG Adapter DLL not found");
                    return;
                }
                // The factory is created by type name; if the result isn't a CodecFactory nothing
                // is registered, but the MPEG syntaxes below are still added.
                CodecFactory codec = assembly.CreateInstance("FFmpeg.Adapter.MpegFactory") as CodecFactory;
                if (codec != null)
                {
                    WelroVo.Codecs.CodecGlobal.RegisterCodec(codec);
                }
                // The same four MPEG syntaxes are added to both the accepted and the offered lists
                // of the 8-, 16- and 32-bit image groups.
                AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.MPEG2);
                AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.MPEG2_HL);
                AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.MPEG4);
                AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.MPEG4_BD);
                AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.MPEG2);
                AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.MPEG2_HL);
                AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.MPEG4);
                AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.MPEG4_BD);
                AcceptedTransferSyntaxes(SOPClassGroups.Images32Bit).Add(TransferSyntaxes.MPEG2);
                AcceptedTransferSyntaxes(SOPClassGroups.Images32Bit).Add(TransferSyntaxes.MPEG2_HL);
                AcceptedTransferSyntaxes(SOPClassGroups.Images32Bit).Add(TransferSyntaxes.MPEG4);
                AcceptedTransferSyntaxes(SOPClassGroups.Images32Bit).Add(TransferSyntaxes.MPEG4_BD);
                OfferedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.MPEG2);
                OfferedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.MPEG2_HL);
                OfferedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.MPEG4);
                OfferedTransferSyntaxes(SOPClassGroups.Images8Bit).Add(TransferSyntaxes.MPEG4_BD);
                OfferedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.MPEG2);
                OfferedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.MPEG2_HL);
                OfferedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.MPEG4);
                OfferedTransferSyntaxes(SOPClassGroups.Images16Bit).Add(TransferSyntaxes.MPEG4_BD);
                OfferedTransferSyntaxes(SOPClassGroups.Images32Bit).Add(TransferSyntaxes.MPEG2);
                OfferedTransferSyntaxes(SOPClassGroups.Images32Bit).Add(TransferSyntaxes.MPEG2_HL);
                OfferedTransferSyntaxes(SOPClassGroups.Images32Bit).Add(TransferSyntaxes.MPEG4);
                OfferedTransferSyntaxes(SOPClassGroups.Images32Bit).Add(TransferSyntaxes.MPEG4_BD);
            }
            catch (Exception exception)
            {
                // Logged rather than thrown so the static constructor can continue; any MPEG
                // syntaxes added before the exception stay in the lists.
                DicomLogger.LogExceptionChain(null, exception, "Error loading FFmpeg adapter");
            }
        }
        #endregion

        #region Useful for deployment

        /// <summary>
        /// Obtains the Product Name of the main assembly.
        /// </summary>
        public static string ProductName
        {
            get
            {
                return productName;
            }
            set
            {
                productName = value;
            }
        }

        internal static string MYIMPUID
        {
            get
            {
                return myImplementationUid;
            }
        }

        /// <summary>
        /// An implementation class UID is a UID allocated to identify all instances of a DICOM implementation.
        /// This is mandatory whenever communications is required.
        /// </summary>
        public static string ImplementationUID
        {
            get
            {
                // Reads the "ImplementationUID" string setting, or MYIMPUID when it is unset,
                // normalizes it and caches it. Once read, the cached value is kept, so a later
                // SetRegString("ImplementationUID", ...) has no effect on it.
                if (implementationUid == "")
                {
                    implementationUid = DicomMediaUtilities.NormalizeNumericString(GetRegString("ImplementationUID", MYIMPUID));
                }
                return implementationUid;
            }
            set
            {
                // The value is validated before it is stored, so one that fails validation leaves
                // the old value in place.
                DicomMediaUtilities.ValidateInstance(value);
                implementationUid = value;
            }
        }

        /// <summary>
        /// The implementation name (at most 16 characters).
        /// </summary>
        public static string ImplementationName
        {
            get
            {
                // Loaded lazily from the "ImplementationName" string setting and cut to 16
                // characters, so a 20-character setting keeps only its first 16.
                if (implementationName == "")
                {
                    implementationName = GetRegString("ImplementationName", DefaultImplementationName);
                    if (implementationName.Length > 16)
                    {
                        implementationName = implementationName.Substring(0, 16);
                    }
                }
                return implementationName;
            }
            set
            {
                // Unlike the getter, which truncates, the setter rejects longer names with
                // DicomException 511.
                if (value.Length > 16)
                {
                    throw new DicomException(511);
                }
                implementationName = value;
            }
        }

        /// <summary>
        /// The direction strings that are printed for the 6 faces of a cube.
        /// Right Left Anterior Posterior Inferior Superior
        /// </summary>
        public static string[] DirectionStrings
        {
            get
            {
                return directionNames;
            }
            set
            {
                // Requires exactly six names and throws DicomException 486 otherwise; the array
                // passed in is stored as is, so later changes to it show through.
                if (value.Length != 6)
                {
                    throw new DicomException(486, "DirectionStrings", 6);
                }
                directionNames = value;
            }
        }

        /// <summary>
        /// The 14 direction strings used for quadruped orientations.
        /// </summary>
        public static string[] QuadrupedDirectionStrings
        {
            get
            {
                return quadrupedDirectionNames;
            }
            set
            {
                // Requires exactly fourteen names, also throwing DicomException 486 otherwise, and
                // likewise keeps the caller's array rather than a copy.
                if (value.Length != 14)
                {
                    throw new DicomException(486, "QuadrupedDirectionStrings", 14);
                }
                quadrupedDirectionNames = value;
            }
        }

        /// <summary>
        /// The minimum font size used when modifying text to overlay on an image
        /// </summary>
        public static float MinFontSize
        {
            get
            {
                return minFontSize;
            }
            set
            {
                minFontSize = value;
            }
        }
        #endregion

        #region Logging events

        /// <summary>
        /// Trigger an event whenever WelroVo has something to log. For logging levels, set
        /// <see cref="EventLogLevel"/>
        /// </summary>
        public static event LogHandler LogEvent;

        /// <summary>
        /// These are the logging levels that LogEvents will be raised for. The level is a bit-mask to these values.
        /// </summary>
        public static LogLevel EventLogLevel
        {
            get
            {
                return eventLogLevel;
            }
            set
            {
                eventLogLevel = value;
            }
        }

        internal static bool IsLogLevelEnabled(LogLevel level)
        {
            // EventLogLevel is a bit mask, so a level is enabled when it shares a bit with the
            // mask, and only while someone is subscribed to LogEvent.
            return (EventLogLevel & level) != 0 && LogEvent != null;
        }

        internal static void RaiseLogEvent(int level, string source, string text)
        {
            // Copied to a local so that an unsubscribe on another thread after the null check
            // can't lead to a null call. The level filter is not applied here; it lives in
            // IsLogLevelEnabled.
            LogHandler handler = LogEvent;
            if (handler != null)
            {
                handler(new LogEventArgs(level, source, text));
            }
        }
        #endregion

        #region Pixel cache

        /// <summary>
        /// Indicates whether frame caching should be used
        /// </summary>
        public static bool UsePixelCache
        {
            get
            {
                // Reads the thread-static flag, so each thread sees only its own setting.
                return usePixelCache;
            }
            set
            {
                usePixelCache = value;
            }
        }

        /// <summary>
        /// Resets the current pixel cache
        /// </summary>
        public static void ResetPixelCache()
        {
            // Clears only the calling thread's cache, because the field is thread-static.
            pixelCache = null;
        }

        /// <summary>
        /// With the cache off, this always allocates a new array. With it on, the thread's cached
        /// array is reused when it is still alive and at least size long, so the result can be
        /// longer than requested and can still hold values from an earlier use. Example: after a
        /// 1000-element request, a 600-element request returns the same 1000-element array, while a
        /// 2000-element request allocates and caches a new one.
        /// </summary>
        internal static T[] GetPooledArray<T>(long size)
        {
            if (!UsePixelCache)
            {
                return DicomMediaUtilities.CreateArray<T>(size);
            }
            // The cast yields null when the weak target has been collected or is an array of
            // another element type, so a ushort request never receives a cached byte array.
            T[] buffer = pixelCache == null ? null : pixelCache.Target as T[];
            if (buffer == null || buffer.Length < size)
            {
                buffer = DicomMediaUtilities.CreateArray<T>(size);
                // Held weakly, so the garbage collector may reclaim the array between calls when
                // memory is needed.
                pixelCache = new WeakReference(buffer);
            }
            return buffer;
        }
        #endregion

        #region Transform

        /// <summary>
        /// Determines the current zoom of a matrix, this is defined as the smallest
        /// of the x and y scaling of the matrix.
        /// </summary>
        /// <param name="m">The matrix to use for zoom</param>
        /// <returns>
        /// A <see cref="System.Single">System.Single</see>.
        /// </returns>
        public static float Zoom(System.Drawing.Drawing2D.Matrix m)
        {
            // Transforms unit vectors along x and y and takes the smaller resulting length, so a
            // matrix scaling x by 2 and y by 3 gives 2, and a pure rotation gives 1.
            SizeF xScale = MatrixExtensions.TransformSizeAbs(m, new SizeF(1f, 0f));
            SizeF yScale = MatrixExtensions.TransformSizeAbs(m, new SizeF(0f, 1f));
            return Math.Min(DicomMediaUtilities.GetDiagonalLength(xScale), DicomMediaUtilities.GetDiagonalLength(yScale));
        }

        /// <summary>
        /// Transforms an area using an image matrix and returns the resulting rectangle.
        /// </summary>
        /// <param name="ImageMatrix">The matrix to use to transform</param>
        /// <param name="Area">The area to transform</param>
        /// <returns>
        /// A transformed representation of the area.
        /// </returns>
        /// <exclude />
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static RectangleF CustomTransform(System.Drawing.Drawing2D.Matrix ImageMatrix, RectangleF Area)
        {
            return MatrixExtensions.TransformRectangle(ImageMatrix, Area, true);
        }
        #endregion

        #region Assembly information

        /// <summary>
        /// Obtains the directory where the WelroVo assembly is stored.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        internal static string ExeDirectory
        {
            get
            {
                // Returns an empty string instead of throwing when no executing assembly is
                // available.
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                if (executingAssembly == null)
                {
                    return "";
                }
                return Path.GetDirectoryName(executingAssembly.Location);
            }
        }

        /// <summary>
        /// Obtains the version number of the main assembly as a <see cref="System.String">String</see>.
        /// </summary>
        public static string AssemblyVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Obtains the File version number of the assembly as a <see cref="System.String">String</see>.
        /// </summary>
        public static string FileVersion
        {
            get
            {
                string version;
                try
                {
                    // A missing attribute makes the as-cast null and the property access throw;
                    // that and any other failure yield "Unknown".
                    version = (Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute), false) as AssemblyFileVersionAttribute).Version;
                }
                catch
                {
                    version = "Unknown";
                }
                return version;
            }
        }

        internal static string ProcessName
        {
            get
            {
                // Each read fetches a new Process object; nothing is cached.
                return Process.GetCurrentProcess().ProcessName;
            }
        }
        #endregion

        #region Logging

        public static void LogToStream(Stream Stream, int LogLevel)
        {
            // The int level is cast to the enum unchecked; only the stream is passed, with no file
            // path, logger or restart interval.
            DicomLogger.StartLogging(null, Stream, null, (LogLevel)LogLevel, 0, false);
        }

        public static void LogToLogger(Microsoft.Extensions.Logging.ILogger Logger, int LogLevel)
        {
            // Passes only the logger, with no file path or stream and no restart interval.
            DicomLogger.StartLogging(null, null, Logger, (LogLevel)LogLevel, 0, false);
        }

        public static void LogToFile(string Path, int LogLevel, int RestartMinutes)
        {
            // RestartMinutes is passed through unchanged; the two-argument overload below passes
            // 0.
            DicomLogger.StartLogging(Path, null, null, (LogLevel)LogLevel, RestartMinutes, false);
        }

        public static void LogToFile(string Path, int LogLevel)
        {
            DicomLogger.StartLogging(Path, null, null, (LogLevel)LogLevel, 0, false);
        }

        public static void LogToFileStop()
        {
            DicomLogger.StopLogging(false);
        }

        public static void Log(string Text)
        {
            // Logged at LOG level with no source object.
            DicomLogger.LogMessage(null, LogLevel.LOG, Text);
        }
        #endregion

        #region Dictionary maintenance

        /// <summary>
        /// Add a new attribute Tag to the DICOM dictionary.
        /// </summary>
        /// <param name="Group">The Element group</param>
        /// <param name="Element">The Element number</param>
        /// <param name="VR">The attribute value representation</param>
        /// <param name="VM">The attribute value multiplicity</param>
        /// <param name="Description">The attribute description</param>
        public static void AddDictionaryElement(int Group, int Element, string VR, string VM, string Description)
        {
            // For an odd group with an element of 0xFF or less, the range holding the private
            // creator elements, only VR "LO" and VM "1" are allowed; otherwise 505 or 506 is
            // thrown. Example: group 0x0009 element 0x0010 with "SH" throws 505. Even groups, and
            // elements above 0xFF, accept any VR and VM.
            if (Group % 2 != 0 && Element <= 255)
            {
                if (VR != "LO")
                {
                    throw new DicomException(505);
                }
                if (VM != "1")
                {
                    throw new DicomException(506);
                }
            }
            // The lock makes removal and addition one step for any other thread that takes the
            // same lock, so it never sees the element missing in between.
            lock (DicomMediaUtilities.RandomLock)
            {
                // Removing first makes this call replace any existing entry for the tag.
                CDataDict.RemoveElement((ushort)Group, (ushort)Element);
                CDataDict.AddElement((ushort)Group, (ushort)Element, VR, VM, Description);
            }
        }

        /// <summary>
        /// Add a new private attribute Tag to the DICOM dictionary
        /// </summary>
        /// <param name="Group">The Element group</param>
        /// <param name="Element">The Element number</param>
        /// <param name="Creator">The private creator for this private Element</param>
        /// <param name="VR">The attribute value representation</param>
        /// <param name="VM">The attribute value multiplicity</param>
        /// <param name="Description">The attribute description</param>
        public static void AddPrivateDictionaryElement(int Group, byte Element, string Creator, string VR, string VM, string Description)
        {
            // Private elements need an odd group, so an even group throws 733; only the low byte
            // of the element is given, and the creator names the block.
            if (Group % 2 == 0)
            {
                throw new DicomException(733);
            }
            // Removing first lets a second call with the same group, element and creator replace
            // the earlier definition.
            CDataDict.RemovePrivateElement((ushort)Group, Element, Creator);
            CDataDict.AddPrivateElement((ushort)Group, Element, VR, VM, Description, Creator);
        }

        /// <summary>
        /// Create a new dictionary DataSet
        /// </summary>
        /// <returns>
        /// A <see cref="DicomDataSet">DicomDataSet</see>.
        /// </returns>
        public static DicomDataSet MakeDictionary()
        {
            return CDataDict.MakeDictionary();
        }
        #endregion

        #region Easy management of reg words and reg strings

        internal static string NormalizePath(string name)
        {
            // Makes setting names case-insensitive and free of outer spaces, and treats backslash
            // and slash alike. For example, " Timeout " and "timeout" both become "TIMEOUT", and
            // "a\b" becomes "A/B".
            name = name.ToUpper().Trim();
            name = name.Replace('\\', '/');
            return name;
        }

        /// <summary>
        /// Returns a 32-bit integer setting, or the default value passed if it has not been set.
        /// </summary>
        /// <param name="Name">The name of the setting</param>
        /// <param name="Default">The default value which will be returned if the Name is not found</param>
        /// <returns>
        /// A <see cref="System.Int32">Int32</see>.
        /// </returns>
        public static int GetRegWord(string Name, int Default)
        {
            // The name is normalized first, so lookups ignore case and surrounding spaces.
            string key = NormalizePath(Name);
            if (regWords.ContainsKey(key))
            {
                return regWords[key];
            }
            return Default;
        }

        public static int GetRegWord(string Name)
        {
            // A missing name reads as 0.
            return GetRegWord(Name, 0);
        }

        /// <summary>
        /// Sets a 32-bit integer setting.
        /// </summary>
        /// <param name="Name">The keyword</param>
        /// <param name="Value">The value stored</param>
        public static void SetRegWord(string Name, int Value)
        {
            string key = NormalizePath(Name);
            // Overwrites any earlier value; entries are never removed here, so a setting stays
            // until it is set again.
            regWords[key] = Value;
            DicomLogger.LogMessage(null, LogLevel.LOG, string.Format("RegWord [ {0} = {1} ]", key, Value));
            // Reloads the cached settings and raises RegValuesChangedEvent after every single
            // change, so setting several values fires the event once per value.
            LoadRegistrySettings();
        }

        /// <summary>
        /// Returns a string setting, or the default string passed if it has not been set.
        /// </summary>
        /// <param name="Name">The name of the setting</param>
        /// <param name="Default">The default string which will be returned if the Name is not found</param>
        /// <returns>
        /// A <see cref="System.String">String</see>.
        /// </returns>
        public static string GetRegString(string Name, string Default)
        {
            string key = NormalizePath(Name);
            if (regStrings.ContainsKey(key))
            {
                return regStrings[key];
            }
            return Default;
        }

        public static string GetRegString(string Name)
        {
            // A missing name reads as an empty string.
            return GetRegString(Name, "");
        }

        /// <summary>
        /// Sets a string setting.
        /// </summary>
        /// <param name="Name">The keyword</param>
        /// <param name="Value">The value stored</param>
        public static void SetRegString(string Name, string Value)
        {
            string key = NormalizePath(Name);
            // Stored under the normalized key, so later reads with any casing of the same name
            // find it.
            regStrings[key] = Value;
            DicomLogger.LogMessage(null, LogLevel.LOG, "RegString [ " + key + " = " + Value + " ]");
            LoadRegistrySettings();
        }

        /// <summary>
        /// Loads the configuration file manually.
        /// </summary>
        public static void LoadConfigFile()
        {
            // The instance is not kept, so whatever loading it does happens in its constructor.
            // The static constructor calls this once, and callers can call it again later.
            new ConfigurationLoader();
        }
        #endregion

        #region UIDs

        /// <summary>
        /// Creates a new UID from the <see cref="UIDRoot">UIDRoot</see>, the current date and time,
        /// the process and thread, and a counter.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String">String</see>.
        /// </returns>
        public static string NewUID()
        {
            // Builds the root, then fourteen timestamp digits, then the process id, the thread
            // hash masked to 0–1023 and the counter modulo one million, all separated by dots. A
            // root of "X" is replaced by a random root for this call only. If the result exceeds
            // 64 characters, the root is shortened by two characters and the UID is rebuilt with a
            // fresh counter value.
            int processId;
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                processId = currentProcess.Id;
            }
            string root = UIDRoot;
            if (root == "X")
            {
                // Next(99999) returns 0 to 99998, so each random component has at most five
                // digits.
                root = "1.2.826.0.1.3680043.6." + randomSource.Next(99999).ToString() + "." + randomSource.Next(99999).ToString();
            }
            while (true)
            {
                // Interlocked gives every call, across threads, its own counter value;
                // NextUidSuffix draws from the same counter.
                long counter = Interlocked.Increment(ref uidCounter);
                if (!root.EndsWith("."))
                {
                    root += ".";
                }
                DateTime now = DateTime.Now;
                // Example with root "1.2.3.", process 4321, masked thread hash 17 and counter 5:
                // the result is "1.2.3." followed by fourteen timestamp digits, then ".4321.17.5".
                string uid = string.Format("{0:G}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D2}.{7:D}.{8:D}.{9:D}", root, now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, processId, Thread.CurrentThread.GetHashCode() & 1023, counter % 1000000L);
                // Drops the last two characters of the root in case this pass was too long, so
                // "1.2.3." becomes "1.2."; a root that still ends in a dot is used unchanged on
                // the next pass.
                root = root.Substring(0, root.Length - 2);
                // 64 characters is the DICOM maximum length of a UID value.
                if (uid.Length <= 64)
                {
                    return uid;
                }
            }
        }

        /// <summary>
        /// Converts a hex string to bytes in little endian order, dropping the leading
        /// byte and appending a zero byte so that the value is read as positive.
        /// </summary>
        private static byte[] HexToLittleEndianBytes(string hex)
        {
            // Writes each hex pair into bytes in text order, leaving a spare zero in the last
            // slot. Reversing moves that zero to the front, Skip(1) drops it, and a zero is
            // appended at the end. Example: "0102" gives [1,2,0], then [0,2,1], then [2,1,0],
            // which BigInteger reads as 0x0102 = 258.
            int length = hex.Length;
            byte[] bytes = new byte[length / 2 + 1];
            for (int i = 0; i < length; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            Array.Reverse(bytes);
            return bytes.Skip(1).Concat(new byte[1]).ToArray();
        }

        /// <summary>
        /// Converts a standard GUID to a DICOM UID
        /// </summary>
        /// <param name="guid">The input GUID</param>
        /// <returns>A <see cref="System.String">String</see> which represents the UID</returns>
        public static string GuidToUID(Guid guid)
        {
            // With the dashes removed, guid.ToString() gives 32 hex digits, so the number is the
            // GUID's 128-bit value read in the order it is printed.
            byte[] bytes = HexToLittleEndianBytes(guid.ToString().Replace("-", ""));
            BigInteger bigInteger = new BigInteger(bytes);
            // "2.25." is the DICOM root for UIDs derived from UUIDs; the trailing zero byte keeps
            // the value positive even when the first hex digit is 8 or higher.
            return "2.25." + bigInteger.ToString();
        }

        /// <summary>
        /// Creates a sequential number that's unique inside this AppDomain unless it exceeds Int.MaxValue
        /// </summary>
        /// <returns>
        /// A <see cref="System.String">String</see>.
        /// </returns>
        internal static string NextUidSuffix()
        {
            // Shares uidCounter with NewUID, so each increment goes to exactly one caller across
            // both methods.
            return Interlocked.Increment(ref uidCounter).ToString();
        }

        internal static long GetObjectId(object value)
        {
            bool firstTime;
            // The same object gets the same id on every call; the flag telling whether it was seen
            // for the first time is discarded.
            return objectIdGenerator.GetId(value, out firstTime);
        }

        /// <summary>
        /// The root used for new UIDs. By default this is "X", in which case a random root is generated.
        /// </summary>
        public static string UIDRoot
        {
            get
            {
                // Returns "X" when unset, which NewUID treats as a request for a random root.
                return GetRegString("UIDRoot", "X");
            }
            set
            {
                SetRegString("UIDRoot", value);
            }
        }
        #endregion

        #region Licence settings

        public static string SigningLicensePrefix
        {
            get
            {
                return signingLicensePrefix;
            }
            set
            {
                signingLicensePrefix = value;
            }
        }

        public static bool UsePerformanceCounters
        {
            get
            {
                return usePerformanceCounters;
            }
            set
            {
                usePerformanceCounters = value;
            }
        }
        #endregion

        #region Echo

        /// <summary>
        /// This call performs a very simple association to the specified server
        /// using all defaults, and uses the DICOM "echo" service to verify that
        /// the server is addressable and operating.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This function is a simple connectivity test, which should establish
        /// an association, perform the connection test (echo), and then close the
        /// association.
        /// </para>
        /// <para>
        /// In the absence of errors or limitations in the server that has been
        /// invoked, the successful return of this call indicates that the server is
        /// there and responsive to the Verification service.
        /// </para>
        /// </remarks>
        public static int Echo(string Node, int Port, string CallingAET, string CalledAET)
        {
            // Returns the association's last status after the echo; the association is disposed
            // when the call ends, whether or not the echo succeeded.
            return EchoAssociation(Node, Port, CallingAET, CalledAET);
        }

        internal static int EchoAssociation(string node, int port, string callingAET, string calledAET)
        {
            int lastStatus;
            using (DicomAssociation dicomAssociation = new DicomAssociation())
            {
                // Only the Verification context is proposed, which is all an echo needs.
                dicomAssociation.RequestedContexts.Add((string)SOPClasses.Verification);
                dicomAssociation.Open(node, port, callingAET, calledAET);
                dicomAssociation.Echo();
                lastStatus = dicomAssociation.LastStatus;
            }
            return lastStatus;
        }
        #endregion

        #region Association defaults

        /// <summary>
        /// When reading 'stream' format DICOM Presentation Data Value (PDV)
        /// packets, if the last status was Pending (i.e. we're inbetween
        /// PDVs), when this is true, the available data is combined into a 
        /// single PDV. When this is false, a PDV is not combined.
        /// </summary>
        public static bool CombinePDVs
        {
            get
            {
                return combinePDVs;
            }
            set
            {
                combinePDVs = value;
            }
        }

        /// <summary>
        /// If this is true then all Bitmap.LockBits/Bitmap.UnLockBits will be single threaded, some
        /// Windows PCs need this, as apparently bitmap locking is not thread safe.
        /// </summary>
        public static bool LockGdiOperations
        {
            get
            {
                return lockGdiOperations;
            }
            set
            {
                lockGdiOperations = value;
            }
        }

        /// <summary>
        /// The checks run in a fixed order: Success, then warnings by value or by top four bits
        /// equal to 0xB, then the Pending values, then Cancel, then failures whose top bits are 0xA
        /// or 0xC. Only after that do values outside the enum count as Unknown, and any other
        /// defined value is a Failure. Example: 0xB007 is 45063, and 45063 &gt;&gt; 12 = 11, so it
        /// is a Warning; an undefined 0xC123 is still a Failure because the range test comes first.
        /// </summary>
        public static StatusType GetStatusCodeType(StatusCode statusCode)
        {
            int code = (int)statusCode;
            if (statusCode == StatusCode.Success)
            {
                return StatusType.Success;
            }
            if (statusCode == StatusCode.Warning || code >> 12 == 11 || statusCode == StatusCode.AttributeListError || statusCode == StatusCode.AttributeValueOutOfRange)
            {
                return StatusType.Warning;
            }
            if (statusCode == StatusCode.Pending || statusCode == StatusCode.PendingWarning)
            {
                return StatusType.Pending;
            }
            if (statusCode == StatusCode.Cancel)
            {
                return StatusType.Cancel;
            }
            if (code >> 12 == 10 || code >> 12 == 12)
            {
                return StatusType.Failure;
            }
            if (!Enum.IsDefined(typeof(StatusCode), statusCode))
            {
                return StatusType.Unknown;
            }
            return StatusType.Failure;
        }
        #endregion

        #region Image quality

        /// <summary>
        /// The offscreen bitmap is scaled to make the font size a reasonable size
        /// </summary>
        public static float FontScaling
        {
            get
            {
                return fontScaling;
            }
            set
            {
                fontScaling = value;
            }
        }

        /// <summary>
        /// Pretty print JSON data with newlines and indentation. Default is <see cref="System.Boolean">false</see>
        /// </summary>
        public static bool IndentJson
        {
            get
            {
                return indentJson;
            }
            set
            {
                indentJson = value;
            }
        }
        #endregion

        #region Sequence numbers

        internal static int NextSequenceNumber()
        {
            // Atomic increment; the first call returns 1, and the value wraps to negative after
            // int.MaxValue.
            return Interlocked.Increment(ref sequenceCounter);
        }
        #endregion

        #region Viewer mode

        public static ViewerMode PreferredBitmapMode
        {
            get
            {
                return preferredBitmapMode;
            }
            set
            {
                preferredBitmapMode = value;
            }
        }

        internal static ViewerMode UsedBitmapMode
        {
            get
            {
                // Reports the preferred mode unchanged.
                return PreferredBitmapMode;
            }
        }

        /// <summary>
        /// Empty; calling it only makes sure the static constructor has run, since accessing any
        /// static member triggers the constructor first.
        /// </summary>
        internal static void InitializeCore()
        {
        }
        #endregion

        #region FFmpeg

        /// <summary>
        /// The default filter to be applied to deinterlace images. The default is "yadif=deint=interlaced"
        /// </summary>
        public static string DefaultFFmpegFilter
        {
            get
            {
                return defaultFFmpegFilter;
            }
            set
            {
                if (defaultFFmpegFilter != value)
                {
                    defaultFFmpegFilter = value;
                }
            }
        }
        #endregion

        #region Other options

        public static ReadOnlyCollection<string> DefaultSOPClasses
        {
            get
            {
                // AsReadOnly wraps the live list instead of copying it, so each read creates a new
                // wrapper over the same items.
                return sopClassList.AsReadOnly();
            }
        }

        public static bool ReuseOnlyExactArraySize
        {
            get
            {
                return reuseOnlyExactArraySize;
            }
            set
            {
                reuseOnlyExactArraySize = value;
            }
        }

        public static bool ReUseArrays
        {
            get
            {
                return reUseArrays;
            }
            set
            {
                reUseArrays = value;
            }
        }

        public static bool FailOnSuspiciousPreamble
        {
            get
            {
                return failOnSuspiciousPreamble;
            }
            set
            {
                failOnSuspiciousPreamble = value;
            }
        }

        public static List<FileSignature> PreambleFileSignatures
        {
            get
            {
                // The getter returns this same list for in-place edits; the setter swaps in a
                // different list.
                return preambleFileSignatures;
            }
            set
            {
                preambleFileSignatures = value;
            }
        }

        public static bool PreserveDoublePrecision
        {
            get
            {
                return preserveDoublePrecision;
            }
            set
            {
                preserveDoublePrecision = value;
            }
        }

        public static bool Enable10BitDisplay
        {
            get
            {
                return enable10BitDisplay;
            }
            set
            {
                enable10BitDisplay = value;
            }
        }

        public static int JpipInitialSize
        {
            get
            {
                return jpipInitialSize;
            }
            set
            {
                jpipInitialSize = value;
            }
        }

        public static bool DescriptionAsSerializationTag
        {
            get
            {
                return descriptionAsSerializationTag;
            }
            set
            {
                descriptionAsSerializationTag = value;
            }
        }

        public static bool LogLicenceDetails
        {
            get
            {
                // Backed by the "LogMachineIDInfo" reg word; only values above 0 read as true.
                return GetRegWord("LogMachineIDInfo", 0) > 0;
            }
            set
            {
                SetRegWord("LogMachineIDInfo", value ? 1 : 0);
            }
        }

        public static bool IgnoreShortPixelData
        {
            get
            {
                return ignoreShortPixelData;
            }
            set
            {
                ignoreShortPixelData = value;
            }
        }

        public static bool RunningInDocker
        {
            get
            {
                return runningInDocker;
            }
            // The setter is private and is only used by the environment check in the static
            // constructor.
            private set
            {
                runningInDocker = value;
            }
        }

        public static List<ushort> HologicCompressedDataAttributeElements
        {
            get
            {
                // Returns the live list, so callers can change the element numbers in place
                // without using the setter.
                return hologicCompressedDataAttributeElements;
            }
            set
            {
                hologicCompressedDataAttributeElements = value;
            }
        }
        #endregion
    }
}
