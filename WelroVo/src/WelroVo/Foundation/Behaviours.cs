using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>
    /// Options that change how a data set is read. ConfigurationLoader sets the properties by name.
    /// </summary>
    public class ReadBehaviours
    {
        public ReadBehaviours()
        {
            CloseFilesAfterReading = DicomGlobal.CloseFilesAfterReading;
        }

        /// <summary>DicomException codes that do not stop a read.</summary>
        public System.Collections.Generic.List<int> IgnoreExceptions { get; set; }
        public uint IgnoreAfterTag { get; set; }
        public bool DiscardBadIcons { get; set; }
        public bool CloseFilesAfterReading { get; set; }
        public bool SilentEndOfFileReached { get; set; }
        public bool ZeissBug { get; set; }
        public bool TreatD8AsD9ForJ2KEOC { get; set; }
        public bool TolerateBadOffsets { get; set; }
        public bool ThrowNotDICOMDIRError { get; set; }
        public bool IgnorePrivateSequences { get; set; }
        public bool IgnoreIconLengths { get; set; }
        public bool IgnoreAfterPixels { get; set; }
        public bool DontReadPixels { get; set; }
        public bool DelayedSequenceLoad { get; set; }
        public bool AttemptToFixHologicCompressedFrames { get; set; }
        public string BlankTransferSyntax { get; set; } = "";

        /// <summary>A copy of the given behaviours, or new defaults where none are given.</summary>
        public static ReadBehaviours Clone(ReadBehaviours behaviours)
        {
            return behaviours == null ? new ReadBehaviours() : (ReadBehaviours)behaviours.MemberwiseClone();
        }
    }

    /// <summary>
    /// Options that change how a data set is written.
    /// </summary>
    public class WriteBehaviours
    {
        public WriteBehaviours()
        {
            ChangeLossyUIDs = DicomGlobal.ChangeLossyUIDs;
        }

        public bool ChangeLossyUIDs { get; set; }
        public bool ChangeLossyAttributes { get; set; } = true;
        /// <summary>A rescale made while compressing is stored as Rescale Slope/Intercept (CT, or data that has them) rather than folded into the window.</summary>
        public bool RescaleCTs { get; set; } = true;
        public bool OmitBOT { get; set; }
        public bool OmitJpegComments { get; set; }
        public BasicOffsetTableHandling SeekableBotHandling { get; set; } = BasicOffsetTableHandling.Seek;
        public BasicOffsetTableHandling NonSeekableBotHandling { get; set; } = BasicOffsetTableHandling.Omit;
        /// <summary>Sequences are written with undefined length (and delimiters) rather than an explicit length.</summary>
        public bool ImplicitSequenceLength { get; set; }
        /// <summary>Sequence items are written with undefined length (and delimiters) rather than an explicit length.</summary>
        public bool ImplicitSequenceItemLength { get; set; }
        /// <summary>In explicit VR, the VR from the dictionary is written instead of the one held.</summary>
        public bool OverwriteWithCorrectVR { get; set; }
        /// <summary>Odd value lengths are written as they are instead of being padded to even.</summary>
        public bool AllowOddLengths { get; set; }
        /// <summary>Icon sequences stay uncompressed (explicit VR little endian) in a compressed syntax.</summary>
        public bool DontCompressIcons { get; set; }

        /// <summary>A copy of the given behaviours, or new defaults where none are given.</summary>
        public static WriteBehaviours Clone(WriteBehaviours behaviours)
        {
            return behaviours == null ? new WriteBehaviours() : (WriteBehaviours)behaviours.MemberwiseClone();
        }
    }
}
