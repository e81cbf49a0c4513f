/*
 * Reads or writes a DICOM stream. It detects or builds the file meta group, then hands the main
 * data set to `WriteAttributes` with the same processing phase. `GetValueLength` does most of the
 * work. For the `Unset` phase it reads the first 140 bytes, works out where the meta group starts,
 * and sets the message length that `HasMoreData` checks; for other phases it builds the meta group
 * and writes the preamble. `StoreMessage` sets the meta flag, the override attributes and the
 * transfer syntax before calling `GetValueLength`, so those fields must be set first. The buffers
 * are chosen by phase in the constructor.
 */
using System;
using System.Linq;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.Validation;
using WelroVo.UIDs;

/// <summary>
/// The abstract base class for reading and writing DICOM messages and files.
/// </summary>
internal abstract class DicomReaderBase : DicomStreamBase
{
    /// <summary>
    /// Zero or negative means no known length, so `HasMoreData` keeps returning true until
    /// `IsFinished` is set. It is later set from the meta group length plus position, from
    /// `ReadEndPosition`, or to `long.MaxValue` when the group length element is missing.
    /// </summary>
    private long messageLength;
    /// <summary>
    /// In this class, true selects the meta-information branch of `GetValueLength`. It is set by
    /// detecting the file header when reading, or by the `dodgy` argument of `StoreMessage`.
    /// </summary>
    protected bool explicitVr;
    protected bool isFirstPass;
    internal ReadBehaviours readBehaviours;
    internal WriteBehaviours TagConstants;
    /// <summary>
    /// Attributes appended to the generated meta group after the standard ones.
    /// </summary>
    internal DicomDataSet overrideDataSet;
    /// <summary>
    /// Set by `SelectTransferSyntax`. It is written into the meta group as `TransferSyntaxUID` and
    /// decides whether lossy UIDs are replaced.
    /// </summary>
    protected string transferSyntax;

    /// <summary>
    /// Reads the end position of the meta group
    /// </summary>
    /// <returns>the position</returns>
    internal abstract long ReadEndPosition();

    /// <summary>
    /// Sets the end position
    /// </summary>
    /// <param name="preambleLength">the length of pereamble</param>
    /// <param name="o">the processing phase</param>
    internal abstract void SetEndPosition(long preambleLength, ProcessPhase o);

    /// <summary>
    /// The `Unset` phase gets `InitializeFirst`, and every other phase gets `InitializeBuffer`;
    /// both use `GetBlockSize`.
    /// </summary>
    protected DicomReaderBase(ProcessPhase o)
    {
        if (o == ProcessPhase.Unset)
        {
            this.Buffers.InitializeFirst(GetBlockSize());
        }
        else
        {
            this.Buffers.InitializeBuffer(GetBlockSize());
        }

        this.IsFinished = false;
        this.explicitVr = false;
        this.messageLength = 0;
        this.isFirstPass = true;
    }

    /// <summary>
    /// Gets the read behaviours.
    /// </summary>
    internal override ReadBehaviours ReadBehaviours()
    {
        // Behaviours are copied from the global default on first use and then cached.
        return this.readBehaviours ?? (this.readBehaviours = WelroVo.ReadBehaviours.Clone(DicomGlobal.DefaultReadBehaviour));
    }

    /// <summary>
    /// Gets the write behaviours.
    /// </summary>
    internal override WriteBehaviours WriteOptions()
    {
        // Same lazy pattern as the read behaviours, kept in the field named `TagConstants`, so
        // later calls return the instance stored by the first call.
        return this.TagConstants ?? (this.TagConstants = WriteBehaviours.Clone(DicomGlobal.DefaultWriteBehaviour));
    }

    /// <summary>
    /// Indicates whether more data remains to be read.
    /// </summary>
    internal override bool HasMoreData()
    {
        if (this.IsFinished)
        {
            return false;
        }

        // No known length means the stream is read until something sets `IsFinished`.
        if (this.messageLength <= 0)
        {
            return true;
        }

        // Stops four bytes short of the length; for example, with `messageLength` 1000, data
        // remains only while `Position` is below 996.
        return this.Position < (this.messageLength - 4);
    }

    /// <summary>
    /// Resets the state.
    /// </summary>
    internal override void Reset()
    {
    }

    /// <summary>
    /// Writes padding.
    /// </summary>
    /// <param name="currentBuffer">the current buffer</param>
    /// <param name="maximumLength">the maximum length of the buffer</param>
    internal override void WritePadding(byte currentBuffer, byte maximumLength)
    {
    }

    /// <summary>
    /// Indicates whether no message length is known.
    /// </summary>
    /// <returns>True if the message length is zero; false otherwise</returns>
    internal override bool SupportsRandomAccess()
    {
        // True only when the length is exactly zero, for example after construction and before any
        // length has been set.
        return this.messageLength == 0;
    }

    /// <summary>
    /// Processes the specified data-set, including its file meta information.
    /// </summary>
    /// <param name="dataSet">The data-set.</param>
    /// <param name="whereTo">The processing phase.</param>
    internal override uint GetValueLength(DicomDataSet dataSet, ProcessPhase whereTo)
    {
        // Adds up the values returned by `ReadElement` and each `WriteAttributes` call; this total
        // is the method's result.
        uint toReturn = 0;
        DicomDataSet part10Data = null;
        // 140 bytes is the 128-byte preamble, the four marker bytes, and eight more bytes for the
        // first element header.
        var buffer = DicomMediaUtilities.CreateByteArray(140);

        DicomLogger.LogMessage(this, LogLevel.DEBUG, "Start of Transfer");

        // Initialize a few variables
        this.ByteCount = 0;
        var dicmWithoutMeta = false;
        // Default meta start is 132, that is the 128-byte preamble plus the four marker bytes.
        uint metaStart = 132;
        string metaTS = TransferSyntaxes.ExplicitVRLittleEndian;
        var includeLength = true;
        var bufferLast = 0;

        // A directory root is prepared with the chosen transfer syntax and override attributes
        // before anything is written.
        if ((whereTo == ProcessPhase.Pending) && dataSet.IsDirectoryRoot(whereTo))
        {
            dataSet.PrepareDirectory(this.transferSyntax, this.overrideDataSet);
        }

        this.IsFinished = false;
        DicomLogger.LogMessage(this, LogLevel.DEBUG, "Post Flatten");

        if (whereTo == ProcessPhase.Unset)
        {
            // Reading: the first 140 bytes are pulled in, then used to pick one of the layouts
            // below.
            this.TransferBytes(buffer, ref bufferLast, 140U, WorkflowState.Idle, true, 0U);
            this.explicitVr = false;

            var dicmAfterPreamble = (buffer[128] == 68) && (buffer[129] == 73) && (buffer[130] == 67) && (buffer[131] == 77);
            var dicmAtStart = (buffer[0] == 68) && (buffer[1] == 73) && (buffer[2] == 67) && (buffer[3] == 77);

            // The checks go in order. Marker after the preamble puts the meta at 132; marker at
            // the start followed by bytes 2,0 puts it at 4; bytes 2,0 at the start put it at 0; a
            // marker alone sets `dicmWithoutMeta`; bytes 0,8 set only `IsExplicitVr`.
            if (dicmAfterPreamble)
            {
                this.explicitVr = true;
                metaStart = 132;

                // If the preamble is non-zero then issue a warning
                if (buffer.Take(128).Any(b => b != 0))
                {
                    DicomLogger.LogEntry(this, ProcessPhase.Unset, LogLevel.WARNING, "Non-Zero preamble found");
                    DicomGlobal.PreambleFileSignatures.ForEach(pfs => this.MatchFileSignature(buffer, pfs));
                }
            }
            else if (dicmAtStart && (buffer[4] == 2) && (buffer[5] == 0))
            {
                this.explicitVr = true;
                metaStart = 4;
            }
            else if ((buffer[0] == 2) && (buffer[1] == 0))
            {
                this.explicitVr = true;
                metaStart = 0;
            }
            else if (dicmAtStart)
            {
                dicmWithoutMeta = true;
            }
            else if ((buffer[0] == 0) && (buffer[1] == 8))
            {
                this.IsExplicitVr = true;
            }

            // With no meta group found, bytes 4 and 5 both in the uppercase letter range, such as
            // "UL", set `IsEncapsulated`.
            if (!this.explicitVr && (buffer[4] >= 65) && (buffer[4] <= 90) && (buffer[5] >= 65) && (buffer[5] <= 90))
            {
                this.IsEncapsulated = true;
            }
        }

        if (this.explicitVr)
        {
            DicomLogger.LogMessage(this, LogLevel.DEBUG, "In Part 10");
            // The meta group is always handled in explicit VR little endian, whatever syntax the
            // data set uses.
            this.SetTransferSyntax(metaTS);
            part10Data = new DicomDataSet(ValidationOptions.None);
            this.Position = metaStart;

            if (whereTo == ProcessPhase.Unset)
            {
                this.Buffers.SetPosition(WorkflowState.Idle, metaStart);
                var attribute = new DicomAttribute(dataSet);
                this.IsBuffered = true;
                var header = DicomMediaUtilities.CreateByteArray(6);
                DicomMediaUtilities.CopyArray(buffer, metaStart, header, 0, 6);
                // A zero first byte selects big-endian group decoding. Bytes 00 02 give group
                // (0<<8)+2 = 2, and bytes 02 00 fail that test and decode little-endian as 2, so
                // both set `includeLength`.
                this.IsExplicitVr = header[0] == 0;

                var group = this.IsExplicitVr ? (header[0] << 8) + header[1] : (header[1] << 8) + header[0];
                includeLength = group == 2;
                this.IsEncapsulated = char.IsUpper((char)header[4]) && char.IsUpper((char)header[5]);

                if (includeLength)
                {
                    toReturn += attribute.ReadElement(this, whereTo, dataSet);

                    // The group length element (0002,0000) gives the end of the meta group. For
                    // example, a value of 190 read with `Position` at 144 gives `messageLength`
                    // 334.
                    if ((attribute._Element == 0) && (attribute._Group == 2))
                    {
                        this.messageLength = attribute.GetFirstUInt32() + this.Position;
                    }
                    else
                    {
                        // Without a group length the meta end is unknown, so the length becomes
                        // unbounded and `IsCompressed` marks the workaround.
                        this.IsCompressed = true;
                        this.messageLength = long.MaxValue;
                        DicomLogger.LogEntry(this, ProcessPhase.Unset, LogLevel.WARNING, "Missing Meta length - will attempt to work around it");
                    }
                }
            }
            else
            {
                // Writing: the four marker bytes go into offsets 128–131, after the preamble
                // bytes, which are left as created.
                Array.Copy(new byte[] { 68, 73, 67, 77 }, 0, buffer, 128, 4);

                if ((whereTo == ProcessPhase.Pending) || (whereTo == ProcessPhase.Finished))
                {
                    // The 132-byte preamble and marker are written only in the `Pending` and
                    // `Finished` phases.
                    this.WriteBytes(buffer, ref bufferLast, 132U, WorkflowState.Idle, whereTo, 0U);
                }

                DicomLogger.LogMessage(this, LogLevel.DEBUG, "Post set buffer");

                var ugh = DicomMediaUtilities.CreateByteArray(2);
                ugh[0] = 0;
                ugh[1] = 1;

                part10Data.Add(new DicomAttribute(Keyword.FileMetaInformationVersion, ugh, part10Data));
                // Starts as the data set's SOP Instance UID and may be replaced just below.
                part10Data.SetString(Keyword.MediaStorageSOPInstanceUID, dataSet.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);

                // A new UID is used only when all three hold: the target syntax is JPEG, it is
                // incompatible with the original syntax, and `ChangeLossyUIDs` is on. The new UID
                // is also stored in `Description`.
                if (DicomMediaUtilities.IsJpegTransferSyntax(this.transferSyntax)
                    && !DicomMediaUtilities.AreCompatibleSyntaxes(dataSet.OriginalTS, this.transferSyntax)
                    && this.WriteOptions().ChangeLossyUIDs)
                {
                    var newUid = DicomGlobal.RaiseChangeUid(dataSet, ChangeUidReason.LossyCompression, this.Counter.SourceSyntax, null, DicomGlobal.NewUID());
                    this.Description = newUid;
                    part10Data.SetString(Keyword.MediaStorageSOPInstanceUID, newUid);
                }

                // The class UID comes from SOP Class UID if it has a value, otherwise the media
                // storage directory class if the root directory offset exists, otherwise it is
                // empty.
                if (dataSet.GetAttributeByKeyword(Keyword.SOPClassUID).ExistsWithValue)
                {
                    part10Data.SetString(Keyword.MediaStorageSOPClassUID, dataSet.GetAttributeByKeyword(Keyword.SOPClassUID).String);
                }
                else if (dataSet.GetAttributeByKeyword(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity).Exists)
                {
                    part10Data.SetString(Keyword.MediaStorageSOPClassUID, SOPClasses.MediaStorageDirectory);
                    // A non-zero "WriteUIDs" setting turns on `IsInitialized`; the default 0
                    // leaves it false.
                    this.IsInitialized = Convert.ToBoolean(DicomGlobal.GetRegWord("WriteUIDs", 0));
                }
                else
                {
                    part10Data.SetString(Keyword.MediaStorageSOPClassUID, "");
                }

                part10Data.SetString(Keyword.TransferSyntaxUID, this.transferSyntax);
                part10Data.SetString(Keyword.ImplementationClassUID, DicomMediaUtilities.TrimTrailingChar(DicomGlobal.ImplementationUID));
                part10Data.SetString(Keyword.ImplementationVersionName, DicomGlobal.ImplementationName);
                part10Data.SetString(Keyword.PrivateInformationCreatorUID, DicomCoreConstants.ImplementationUidPrefix);
                part10Data.SetString(Keyword.PrivateInformation, "WelroVo.Core");

                if (this.overrideDataSet != null)
                {
                    foreach (var attr in this.overrideDataSet)
                    {
                        part10Data.Add(attr);
                    }
                }

                // Create the meta in-memory
                DicomLogger.LogMessage(this, LogLevel.DEBUG, "Pre-meta");
                // A first pass in the `Active` phase measures the meta group. The group length
                // attribute is added only after that pass, so the later write includes it.
                var metaLength = part10Data.WriteAttributes(this, ProcessPhase.Active);
                DicomLogger.LogMessage(this, LogLevel.DEBUG, "Post-meta");

                part10Data.Add(new DicomAttribute(Keyword.FileMetaInformationGroupLength, metaLength, part10Data));
            }

            // When writing, `includeLength` stays true. When reading, it is true only if the first
            // group decoded as 2.
            if (includeLength)
            {
                toReturn += part10Data.WriteAttributes(this, whereTo);

                string ts;
                // The data set is handled in the meta group's transfer syntax when present,
                // otherwise in the current `TransferSyntax`.
                if (part10Data[Keyword.TransferSyntaxUID].ExistsWithValue)
                {
                    ts = part10Data.GetAttributeByKeyword(Keyword.TransferSyntaxUID).String;
                }
                else
                {
                    ts = this.TransferSyntax;
                }

                this.SetTransferSyntax(ts);

                if (whereTo == ProcessPhase.Unset)
                {
                    // After reading the meta group, the end position is read again. `characterSet`
                    // receives the `ImplementationClassUID` string, and the workaround flags are
                    // cleared.
                    this.messageLength = this.ReadEndPosition();
                    dataSet.characterSet = part10Data.GetAttributeByKeyword(Keyword.ImplementationClassUID).String;
                    this.IsCompressed = false;
                    this.IsFinished = false;
                }
            }

            // A data-set override syntax replaces whatever the meta group selected.
            if (!string.IsNullOrEmpty(dataSet.OverrideTS))
            {
                this.SetTransferSyntax(dataSet.OverrideTS);
            }

            toReturn += dataSet.WriteAttributes(this, whereTo);

            // A directory read takes its SOP Instance UID from the meta group, skipping
            // validation.
            if ((whereTo == ProcessPhase.Unset)
                && part10Data.GetAttributeByKeyword(Keyword.MediaStorageSOPClassUID).String.Equals((string)SOPClasses.MediaStorageDirectory))
            {
                dataSet.SetStringWithoutValidation(Keyword.SOPInstanceUID, part10Data.GetAttributeByKeyword(Keyword.MediaStorageSOPInstanceUID).String);
            }
        }
        else
        {
            if (whereTo == ProcessPhase.Unset)
            {
                // Reading restarts after the four-byte marker when only the marker was found at
                // offset zero, and at 0 when there is no marker, so the header bytes are not
                // parsed as data.
                this.Position = dicmWithoutMeta ? 4 : 0;
                this.Buffers.SetPosition(WorkflowState.Idle, (uint)this.Position);
            }

            if (!string.IsNullOrEmpty(dataSet.OverrideTS))
            {
                this.SetTransferSyntax(dataSet.OverrideTS);
            }

            if (whereTo == ProcessPhase.Unset)
            {
                // Without a meta group, the end position comes only from `ReadEndPosition`.
                this.messageLength = this.ReadEndPosition();
            }

            toReturn += dataSet.WriteAttributes(this, whereTo);
        }

        if (whereTo == ProcessPhase.Unset)
        {
            // The meta group is kept on the data set. It stays null when no meta group was read.
            dataSet.sourceDataSet = part10Data;

            if (dataSet.IsDirectoryRoot(whereTo))
            {
                // Directory records are walked only after the whole data set has been read.
                dataSet.WalkDirectoryRecords(this);
            }
        }

        if (!this.IsBigEndian)
        {
            // The final segment call is made only for streams that are not big endian.
            this.WriteSegmentValue(WorkflowState.Idle, whereTo, true);
        }

        return toReturn;
    }

    /// <summary>
    /// Checks whether a file signature is present in the buffer at the given offset.
    /// </summary>
    /// <param name="buffer">The buffer to check.</param>
    /// <param name="signature">The signature to compare with.</param>
    /// <param name="offset">The offset into the buffer.</param>
    private void CheckSignature(byte[] buffer, byte[] signature, int offset)
    {
        // Compares the signature byte by byte from `offset`, and any mismatch returns without
        // reporting.
        for (var i = 0; i < signature.Length; i++)
        {
            if (signature[i] != buffer[offset + i])
            {
                return;
            }
        }

        // A full match raises `DicomException` 572 when `FailOnSuspiciousPreamble` is set;
        // otherwise it only logs the exception message as a warning.
        var exception = new DicomException(572);
        if (DicomGlobal.FailOnSuspiciousPreamble)
        {
            throw exception;
        }

        DicomLogger.LogEntry(this, ProcessPhase.Unset, LogLevel.WARNING, exception.Message);
    }

    /// <summary>
    /// Looks for a known file signature in the preamble.
    /// </summary>
    /// <param name="buffer">Buffer to compare.</param>
    /// <param name="fileSignature">The file signature to compare.</param>
    private void MatchFileSignature(byte[] buffer, FileSignature fileSignature)
    {
        var test = fileSignature.MagicNumber;

        // Each preamble offset whose byte equals the signature's first byte gets a full
        // comparison, so several matches each report separately.
        for (var loop = 0; loop < 128; loop++)
        {
            if (buffer[loop] != test[0])
            {
                continue;
            }

            this.CheckSignature(buffer, test, loop);
        }
    }

    /// <summary>
    /// Sets the transfer syntax.
    /// </summary>
    /// <param name="syntax">The syntax.</param>
    private void SelectTransferSyntax(string syntax)
    {
        // Only the empty string falls back to explicit VR little endian; any other value,
        // including null, is stored as given.
        if (syntax == "")
        {
            this.transferSyntax = TransferSyntaxes.ExplicitVRLittleEndian;
        }
        else
        {
            this.transferSyntax = syntax;
        }
    }

    /// <summary>
    /// Processes the store message.
    /// </summary>
    /// <param name="wloc">the processing phase.</param>
    /// <param name="ds">the data-set.</param>
    /// <param name="dodgy">whether the meta information is present.</param>
    /// <param name="ts">the transfer syntax UID.</param>
    /// <param name="path">the path.</param>
    /// <param name="dset">The data set to add to the meta information.</param>
    internal void StoreMessage(ProcessPhase wloc, DicomDataSet ds, bool dodgy, string ts, object path, DicomDataSet dset)
    {
        DicomLogger.LogMessage(this, LogLevel.DEBUG, "Start of StoreMessage");
        // `dodgy` selects the meta-group branch of `GetValueLength`. The syntax and override
        // attributes must be set before that call, and its returned count is discarded.
        this.explicitVr = dodgy;
        this.overrideDataSet = dset;
        this.SelectTransferSyntax(ts);
        this.ExtraValues.Add(this.transferSyntax, path);
        this.GetValueLength(ds, wloc);
        DicomLogger.LogMessage(this, LogLevel.DEBUG, "Start of StoreMessage");
    }
}
