/*
 * Collects the dotted UID strings the library refers to by name, grouped into static classes.
 * Transfer syntaxes are plain string constants. Every other entry is a UID instance that pairs the
 * dotted value with a UIDType telling what kind of object it names. A UID converts to its string
 * implicitly, so these fields can be passed wherever a UID string is expected. The reverse
 * conversion has to be written out and always yields UIDType.Service.
 */
using WelroVo.Enums;

namespace WelroVo.UIDs
{
    /// <summary>
    /// A well-known UID with the kind of object it names. DicomGlobal reads the static fields of the
    /// classes below by reflection to name UIDs and to group SOP classes.
    /// </summary>
    public class UID
    {
        /// <summary>
        /// Neither argument is checked, so a null or malformed value is stored as it is.
        /// </summary>
        public UID(string value, UIDType type)
        {
            Value = value;
            Type = type;
        }

        public string Value { get; }

        public UIDType Type { get; }

        /// <summary>
        /// A null UID converts to a null string instead of throwing; for example, SOPClasses.CT
        /// converts to "1.2.840.10008.5.1.4.1.1.2".
        /// </summary>
        public static implicit operator string(UID uid) => uid?.Value;

        /// <summary>
        /// The type is always Service whatever the text, so (UID)"1.2.840.10008.5.1.4.1.1.2"
        /// carries the value of CT but not its Image16Bit type. Because UID does not override
        /// Equals, the result also differs from SOPClasses.CT except when both are compared as
        /// strings.
        /// </summary>
        public static explicit operator UID(string value) => new UID(value, UIDType.Service);

        /// <summary>
        /// Gives Value unchanged, which is null when the UID was built with null.
        /// </summary>
        public override string ToString() => Value;
    }

    /// <summary>Transfer syntaxes (PS3.6 Annex A); PDF, CDA and STL are this library's own pseudo-syntaxes for encapsulated documents.</summary>
    public static class TransferSyntaxes
    {
        /// <summary>
        /// Being const strings, these carry no UIDType, and their values are compiled into the code
        /// that uses them.
        /// </summary>
        public const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";
        public const string ExplicitVRLittleEndian = "1.2.840.10008.1.2.1";
        public const string DeflatedExplicitVRLittleEndian = "1.2.840.10008.1.2.1.99";
        public const string ExplicitVRBigEndian = "1.2.840.10008.1.2.2";
        public const string JPEGBaseline = "1.2.840.10008.1.2.4.50";
        public const string JPEGExtended = "1.2.840.10008.1.2.4.51";
        public const string JPEGLossless = "1.2.840.10008.1.2.4.57";
        public const string JPEGLosslessFirstOrder = "1.2.840.10008.1.2.4.70";
        public const string JPEGLSLossless = "1.2.840.10008.1.2.4.80";
        public const string JPEGLSLossy = "1.2.840.10008.1.2.4.81";
        public const string JPEG2000Lossless = "1.2.840.10008.1.2.4.90";
        public const string JPEG2000Lossy = "1.2.840.10008.1.2.4.91";
        public const string JPIPReferenced = "1.2.840.10008.1.2.4.94";
        public const string JPIPReferencedDeflate = "1.2.840.10008.1.2.4.95";
        public const string MPEG2 = "1.2.840.10008.1.2.4.100";
        public const string MPEG2_HL = "1.2.840.10008.1.2.4.101";
        public const string MPEG4 = "1.2.840.10008.1.2.4.102";
        public const string MPEG4_BD = "1.2.840.10008.1.2.4.103";
        public const string RLELossless = "1.2.840.10008.1.2.5";
        /// <summary>
        /// The last three sit under a different root from the rest and are numbered .1 to .3 in the
        /// same order as EncapsulatedPDF, EncapsulatedCDA and EncapsulatedSTL.
        /// </summary>
        public const string PDF = "1.2.826.0.1.3680043.1.2.100.9.1";
        public const string CDA = "1.2.826.0.1.3680043.1.2.100.9.2";
        public const string STL = "1.2.826.0.1.3680043.1.2.100.9.3";
    }

    /// <summary>SOP classes (PS3.4), each with the group it belongs to.</summary>
    public static class SOPClasses
    {
        /// <summary>
        /// Verification, the print classes and the query and retrieve classes are typed Service.
        /// Storable objects are typed either by pixel depth or as NonImageObject.
        /// </summary>
        public static readonly UID Verification = new UID("1.2.840.10008.1.1", UIDType.Service);
        /// <summary>
        /// The media storage directory is typed NonImageObject alongside the storable documents.
        /// </summary>
        public static readonly UID MediaStorageDirectory = new UID("1.2.840.10008.1.3.10", UIDType.NonImageObject);
        /// <summary>
        /// The image types carry the pixel depth: Secondary Capture is 8-bit, CT and the PET
        /// classes are 16-bit, and RT Dose is the only 32-bit class here.
        /// </summary>
        public static readonly UID SecondaryCapture = new UID("1.2.840.10008.5.1.4.1.1.7", UIDType.Image8Bit);
        public static readonly UID CT = new UID("1.2.840.10008.5.1.4.1.1.2", UIDType.Image16Bit);
        public static readonly UID PositronEmissionTomography = new UID("1.2.840.10008.5.1.4.1.1.128", UIDType.Image16Bit);
        public static readonly UID EnhancedPETImage = new UID("1.2.840.10008.5.1.4.1.1.130", UIDType.Image16Bit);
        public static readonly UID MRSpectroscopy = new UID("1.2.840.10008.5.1.4.1.1.4.2", UIDType.NonImageObject);
        public static readonly UID RTDose = new UID("1.2.840.10008.5.1.4.1.1.481.2", UIDType.Image32Bit);
        public static readonly UID RTStructureSet = new UID("1.2.840.10008.5.1.4.1.1.481.3", UIDType.NonImageObject);
        public static readonly UID RTBeamsTreatmentRecord = new UID("1.2.840.10008.5.1.4.1.1.481.4", UIDType.NonImageObject);
        public static readonly UID RTPlan = new UID("1.2.840.10008.5.1.4.1.1.481.5", UIDType.NonImageObject);
        public static readonly UID RTBrachyTreatmentRecord = new UID("1.2.840.10008.5.1.4.1.1.481.6", UIDType.NonImageObject);
        public static readonly UID RTTreatmentSummaryRecord = new UID("1.2.840.10008.5.1.4.1.1.481.7", UIDType.NonImageObject);
        public static readonly UID TwelveLeadECGWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.1.1", UIDType.NonImageObject);
        public static readonly UID GeneralECGWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.1.2", UIDType.NonImageObject);
        public static readonly UID AmbulatoryECGWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.1.3", UIDType.NonImageObject);
        public static readonly UID HemodynamicWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.2.1", UIDType.NonImageObject);
        public static readonly UID CardiacElectrophysiologyWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.3.1", UIDType.NonImageObject);
        public static readonly UID BasicVoiceAudioWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.4.1", UIDType.NonImageObject);
        public static readonly UID BasicTextSR = new UID("1.2.840.10008.5.1.4.1.1.88.11", UIDType.NonImageObject);
        public static readonly UID EnhancedSR = new UID("1.2.840.10008.5.1.4.1.1.88.22", UIDType.NonImageObject);
        public static readonly UID ComprehensiveSR = new UID("1.2.840.10008.5.1.4.1.1.88.33", UIDType.NonImageObject);
        public static readonly UID KeyObjectSelectionDocument = new UID("1.2.840.10008.5.1.4.1.1.88.59", UIDType.NonImageObject);
        /// <summary>
        /// The presentation state is typed NonImageObject, not as an image.
        /// </summary>
        public static readonly UID GrayscaleSoftcopyPresentationState = new UID("1.2.840.10008.5.1.4.1.1.11.1", UIDType.NonImageObject);
        public static readonly UID EncapsulatedPDF = new UID("1.2.840.10008.5.1.4.1.1.104.1", UIDType.NonImageObject);
        public static readonly UID EncapsulatedCDA = new UID("1.2.840.10008.5.1.4.1.1.104.2", UIDType.NonImageObject);
        public static readonly UID EncapsulatedSTL = new UID("1.2.840.10008.5.1.4.1.1.104.3", UIDType.NonImageObject);
        public static readonly UID BasicFilmSession = new UID("1.2.840.10008.5.1.1.1", UIDType.Service);
        public static readonly UID BasicFilmBox = new UID("1.2.840.10008.5.1.1.2", UIDType.Service);
        public static readonly UID BasicAnnotationBox = new UID("1.2.840.10008.5.1.1.15", UIDType.Service);
        public static readonly UID Printer = new UID("1.2.840.10008.5.1.1.16", UIDType.Service);
        /// <summary>
        /// Within each information model the last component picks the operation: 1 for FIND, 2 for
        /// MOVE and 3 for GET, as the field names show.
        /// </summary>
        public static readonly UID PatientRootQR_FIND = new UID("1.2.840.10008.5.1.4.1.2.1.1", UIDType.Service);
        public static readonly UID PatientRootQR_MOVE = new UID("1.2.840.10008.5.1.4.1.2.1.2", UIDType.Service);
        public static readonly UID PatientRootQR_GET = new UID("1.2.840.10008.5.1.4.1.2.1.3", UIDType.Service);
        public static readonly UID StudyRootQR_FIND = new UID("1.2.840.10008.5.1.4.1.2.2.1", UIDType.Service);
        public static readonly UID StudyRootQR_MOVE = new UID("1.2.840.10008.5.1.4.1.2.2.2", UIDType.Service);
        public static readonly UID StudyRootQR_GET = new UID("1.2.840.10008.5.1.4.1.2.2.3", UIDType.Service);
        public static readonly UID PatientStudyOnlyQR_FIND = new UID("1.2.840.10008.5.1.4.1.2.3.1", UIDType.Service);
        public static readonly UID PatientStudyOnlyQR_MOVE = new UID("1.2.840.10008.5.1.4.1.2.3.2", UIDType.Service);
        public static readonly UID PatientStudyOnlyQR_GET = new UID("1.2.840.10008.5.1.4.1.2.3.3", UIDType.Service);
        /// <summary>
        /// The composite instance root models offer only MOVE and GET, and the one without bulk
        /// data offers only GET.
        /// </summary>
        public static readonly UID CompositeInstanceRootRetrieve_MOVE = new UID("1.2.840.10008.5.1.4.1.2.4.2", UIDType.Service);
        public static readonly UID CompositeInstanceRootRetrieve_GET = new UID("1.2.840.10008.5.1.4.1.2.4.3", UIDType.Service);
        public static readonly UID CompositeInstanceRootRetrieveWithoutBulkData_GET = new UID("1.2.840.10008.5.1.4.1.2.5.3", UIDType.Service);
        /// <summary>
        /// The worklist FIND classes are typed Service like the query classes.
        /// GeneralPurposeWorklistQRFIND shares the 1.2.840.10008.5.1.4.32 root with
        /// MetaSOPClasses.GeneralPurposeWorklist, but nothing in the code links the two.
        /// </summary>
        public static readonly UID ModalityWorklistQRFIND = new UID("1.2.840.10008.5.1.4.31", UIDType.Service);
        public static readonly UID GeneralPurposeWorklistQRFIND = new UID("1.2.840.10008.5.1.4.32.1", UIDType.Service);
        public static readonly UID UnifiedProcedureStepPull = new UID("1.2.840.10008.5.1.4.34.6.3", UIDType.Service);
    }

    /// <summary>
    /// Meta SOP classes are kept apart from SOPClasses and typed MetaSOPClass.
    /// </summary>
    public static class MetaSOPClasses
    {
        public static readonly UID BasicGrayscalePrint = new UID("1.2.840.10008.5.1.1.9", UIDType.MetaSOPClass);
        public static readonly UID BasicColorPrint = new UID("1.2.840.10008.5.1.1.18", UIDType.MetaSOPClass);
        public static readonly UID GeneralPurposeWorklist = new UID("1.2.840.10008.5.1.4.32.4", UIDType.MetaSOPClass);
    }

    public static class ApplicationContexts
    {
        /// <summary>
        /// This is the single application context, typed ApplicationContext.
        /// </summary>
        public static readonly UID DICOM30 = new UID("1.2.840.10008.3.1.1.1", UIDType.ApplicationContext);
    }

    public static class WellKnownInstances
    {
        /// <summary>
        /// This is a well-known instance, not a class: its value differs from SOPClasses.Printer
        /// only in the last component, 17 against 16.
        /// </summary>
        public static readonly UID Printer = new UID("1.2.840.10008.5.1.1.17", UIDType.WellKnownInstance);
    }

    public static class FramesOfReference
    {
    }
}
