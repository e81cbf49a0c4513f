/*
 * Reads and writes one DICOM dataset to a stream-like store that subclasses supply through
 * GetLength and Seek. Transfer is the single entry point for both directions. On read it inspects
 * the first 140 bytes to tell a Part 10 file (preamble, bare "DICM" or bare group 0002) from a raw
 * dataset, and sets byte order and VR style. It reads the file meta group, then switches to its
 * transfer syntax before reading the body. On write, StoreMessage sets isPart10, MetaHeader and
 * StorageSyntax before calling Transfer, which then builds and writes the preamble, meta group and
 * body.
 */
using System;
using System.Linq;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.IO;
using WelroVo.Transcoding;
using WelroVo.UIDs;
using WelroVo.Validation;

namespace WelroVo
{
    abstract class CAssociationStore : CAssociationBase
    {
        /// <summary>
        /// Whether the stream carries a file meta group; set by StoreMessage for writing and
        /// recomputed from the header bytes on every read.
        /// </summary>
        protected bool isPart10;
        /// <summary>
        /// Total length of the underlying store; on read it becomes DataEnd once the meta group is
        /// done or when there is no meta group.
        /// </summary>
        internal abstract long GetLength();
        internal abstract void Seek(long bookmark, Direction d);
        protected bool KnownLength;
        /// <summary>
        /// Stream offset where reading stops: 0 means undefined length, the end of the meta group
        /// while that group is being read, long.MaxValue when the meta group lacks a length, and
        /// otherwise the full store length.
        /// </summary>
        long DataEnd;
		/// <summary>
		/// The direction decides whether read or write buffers are allocated, so one instance
		/// serves only one direction.
		/// </summary>
		protected CAssociationStore(Direction d)
		{
			if (d == Direction.READ) buffers.AllocateReadOnly(BufferSize);
			else buffers.AllocateWriteOnly(BufferSize);
			finished = false;
			isPart10 = false;
			DataEnd = 0;
			KnownLength = true;
		}
        /// <summary>
        /// Built on first access from the global default read behaviour and kept in
        /// LocalReadBehaviour, so later reads reuse that instance.
        /// </summary>
        internal override ReadBehaviours ReadBehaviour => LocalReadBehaviour ??= ReadBehaviours.Clone(DicomGlobal.DefaultReadBehaviour);
        internal override WriteBehaviours WriteBehaviour => LocalWriteBehaviour ??= WriteBehaviours.Clone(DicomGlobal.DefaultWriteBehaviour);
        internal ReadBehaviours LocalReadBehaviour;
        internal WriteBehaviours LocalWriteBehaviour;
        /// <summary>
        /// Reports more data while not finished and DataEnd is unknown or positive and more than 4
        /// bytes ahead; with DataEnd 1000, totalin 995 still returns true and 996 returns false.
        /// </summary>
        internal override bool MoreMessage()
        {
            if (finished) return false;
            if (DataEnd <= 0) return true;
            return totalin < DataEnd - 4;
        }
        internal override void IncomingAbort()
        {
        }
        internal override void OutgoingAbort(byte source, byte reason)
        {
        }
        internal override bool UndefinedLength()
        {
            return DataEnd == 0;
        }
        internal DicomDataSet MetaHeader;
        protected string StorageSyntax;
        /// <summary>
        /// Returns the byte count reported by the attribute and dataset transfers; the meta group
        /// is included when one is present.
        /// </summary>
        internal override uint Transfer(DicomDataSet msg, Direction d)
        {
            CLogger.Log(this, WelroVo.Enums.LogLevel.DEBUG, "Start of Transfer");
            DicomDataSet meta = null;
            byte[] header = Utils.NewByte(140);
            uint count = 0;
            totalout = 0;
            var dicmOnly = false;
            uint MIN_META_HEADER = 132;
            uint metaOffset = 132;
            string defaultTransferSyntax = UIDs.TransferSyntaxes.ExplicitVRLittleEndian;
            var isMetaGroup = true;
            var pos = 0;

            if (d == Direction.WRITE && msg.IsDicomDir(d))
            {
                msg.Flatten(StorageSyntax, MetaHeader);
            }
            finished = false;
            CLogger.Log(this, LogLevel.DEBUG, "Post Flatten");

            if (d == Direction.READ)
            {
                // Reads 140 bytes, enough for the 128-byte preamble, the "DICM" marker and the
                // first bytes of the following element.
                Read(header, ref pos, 140, DataType.DATA, true, 0);
                isPart10 = false;
                // "DICM" at offset 128 is the standard preamble form; "DICM" at offset 0 is a
                // marker without a preamble.
                var hasPreamble = header[128] == 'D' && header[129] == 'I' && header[130] == 'C' && header[131] == 'M';
                var isDICM = (header[0] == 'D' && header[1] == 'I' && header[2] == 'C' && header[3] == 'M');
                if (hasPreamble)
                {
                    isPart10 = true;
                    metaOffset = MIN_META_HEADER;
                    // A preamble that is not all zero is scanned for each registered file
                    // signature, starting at every byte that matches the signature's first byte.
                    if (header.Take(128).Any(b => b != 0))
                    {
                        CLogger.Log(this, Direction.READ, LogLevel.WARNING, "Non-Zero preamble found");
                        DicomGlobal.PreambleFileSignatures.ForEach(x =>
                        {
                            var signature = x.MagicNumber;
                            for (int i = 0; i < 128; i++)
                            {
                                if (header[i] != signature[0]) continue;
                                CheckFilesignature(header, signature, i);
                            }
                        });
                    }
                }
                else if (isDICM && header[4] == 2 && header[5] == 0)
                {
                    isPart10 = true;
                    metaOffset = 4;
                }
                else if (header[0] == 2 && header[1] == 0)
                {
                    isPart10 = true;
                    metaOffset = 0;
                }
                else if (isDICM)
                {
                    dicmOnly = true;
                }
                else if (header[0] == 0 && header[1] == 8)
                {
                    IsBigEndian = true;
                }

                // Uppercase letters at offsets 4 and 5 are taken as a VR code right after the
                // 4-byte tag, which marks explicit VR.
                if (!isPart10 && header[4] >= 'A' && header[4] <= 'Z' && header[5] >= 'A' && header[5] <= 'Z')
                {
                    IsExplicit = true;
                }
            }

            if (isPart10)
            {
                CLogger.Log(this, LogLevel.DEBUG, "In Part 10");
                // The meta group is handled as explicit VR little endian until its
                // TransferSyntaxUID is known.
                SetTransferSyntax(defaultTransferSyntax);
                meta = new DicomDataSet(ValidationOptions.None);
                totalin = metaOffset;
                if (d == Direction.READ)
                {
                    buffers.SetPositionIn(DataType.DATA, metaOffset);
                    var a = new DicomAttribute(msg);
                    FirstAttribute = true;
                    var temp = Utils.NewByte(6);
                    Utils.ArrayCopy(header, metaOffset, temp, 0, 6);
                    // A zero first byte means the group number sits in the high byte, so the
                    // stream is taken as big-endian; bytes 02 00 give group 2 little-endian.
                    IsBigEndian = temp[0] == 0;
                    var group = IsBigEndian ? ((temp[0] << 8) + temp[1]) : ((temp[1] << 8) + temp[0]);
                    isMetaGroup = group == 2;
                    IsExplicit = Char.IsUpper((char)temp[4]) && Char.IsUpper((char)temp[5]);
                    if (isMetaGroup)
                    {
                        count += a.Transfer(this, d, msg);
                        if (a._Group == 0x2 && a._Element == 0x0)
                        {
                            // Adds the group length value to totalin as it stands after the length
                            // attribute was read, so DataEnd marks the end of the meta group.
                            DataEnd = a.ToUint() + totalin;
                        }
                        else
                        {
                            noMetaLength = true;
                            DataEnd = long.MaxValue;
                            CLogger.Log(this, Direction.READ, WelroVo.Enums.LogLevel.WARNING, "Missing Meta length - will attempt to work around it");
                        }
                    }
                }
                else
                {
                    // Writes the ASCII marker "DICM" at offset 128, and then only the 132 bytes of
                    // preamble and marker are written.
                    Array.Copy(new byte[] { 0x44, 0x49, 0x43, 0x4d }, 0, header, 128, 4);
                    if (d == Direction.WRITE || d == Direction.MOCKWRITE)
                    {
                        Write(header, ref pos, MIN_META_HEADER, DataType.DATA, d, 0);
                    }
                    CLogger.Log(this, WelroVo.Enums.LogLevel.DEBUG, "Post set buffer");
                    var buffer = Utils.NewByte(2);
                    buffer[0] = 0;
                    buffer[1] = 1;
                    meta.Add(new DicomAttribute(Keyword.FileMetaInformationVersion, buffer, meta));
                    meta.AddString(Keyword.MediaStorageSOPInstanceUID, msg.Element(Keyword.SOPInstanceUID).String);
                    // When the data is recompressed lossily into a syntax not compatible with its
                    // original, a new instance UID can be obtained and replaces the media storage
                    // instance UID.
                    if (Utils.IsLossy(StorageSyntax) && !Utils.CompatibleSyntaxes(msg.OriginalTS, StorageSyntax) && WriteBehaviour.ChangeLossyUIDs)
                    {
                        var uid = DicomGlobal.ChangeUidViaEvent(msg, ChangeUidReason.LossyCompression, trans.outputTS, null, DicomGlobal.NewUID());
                        SendingInstanceUID = uid;
                        meta.AddString(Keyword.MediaStorageSOPInstanceUID, uid);
                    }
                    if (msg.Element(Keyword.SOPClassUID).ExistsWithValue)
                    {
                        meta.AddString(Keyword.MediaStorageSOPClassUID, msg.Element(Keyword.SOPClassUID).String);
                    }
                    else if (msg.Element(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity).Exists)
                    {
                        meta.AddString(Keyword.MediaStorageSOPClassUID, UIDs.SOPClasses.MediaStorageDirectory);
                        WriteUIDs = Convert.ToBoolean(DicomGlobal.GetRegWord("WriteUIDs", 0));
                    }
                    else
                    {
                        meta.AddString(Keyword.MediaStorageSOPClassUID, "");
                    }
                    meta.AddString(Keyword.TransferSyntaxUID, StorageSyntax);
                    meta.AddString(Keyword.ImplementationClassUID, Utils.ShortenUntilValidUID(DicomGlobal.ImplementationUID));
                    meta.AddString(Keyword.ImplementationVersionName, DicomGlobal.ImplementationName);
                    meta.AddString(Keyword.PrivateInformationCreatorUID, Constants.MYIMPUID);
                    meta.AddString(Keyword.PrivateInformation, "WelroVo.Core");
                    // Caller-supplied meta attributes are added after the defaults.
                    if (MetaHeader != null)
                    {
                        foreach (var metaAttribute in MetaHeader)
                        {
                            meta.Add(metaAttribute);
                        }
                    }
                    CLogger.Log(this, WelroVo.Enums.LogLevel.DEBUG, "Pre-meta");
                    // Measures the meta group before the group length element is added, so the
                    // stored length covers only the elements that follow it.
                    var mlen = meta.TransferRaw(this, Direction.GETLEN);
                    CLogger.Log(this, WelroVo.Enums.LogLevel.DEBUG, "Post-meta");
                    meta.Add(new DicomAttribute(Keyword.FileMetaInformationGroupLength, mlen, meta));
                }

                if (isMetaGroup)
                {
                    meta.IsMeta = true;
                    count += meta.TransferRaw(this, d);
                    // Without a TransferSyntaxUID in the meta group, the syntax already in effect
                    // is kept for the body.
                    var metaXfer = meta[Keyword.TransferSyntaxUID].ExistsWithValue
                        ? meta.Element(Keyword.TransferSyntaxUID).String
                        : CurrentTransferSyntax;
                    SetTransferSyntax(metaXfer);
                    if (d == Direction.READ)
                    {
                        // After the meta group, reading runs to the end of the store; finished and
                        // noMetaLength are cleared because they may have been set while reading
                        // the meta group.
                        DataEnd = GetLength();
                        msg.implementationUID = meta.Element(Keyword.ImplementationClassUID).String;
                        noMetaLength = false;
                        finished = false;
                    }
                }
                // An override transfer syntax on the dataset takes precedence over the one from
                // the meta group.
                if (!string.IsNullOrEmpty(msg.OverrideTS))
                {
                    SetTransferSyntax(msg.OverrideTS);
                }
                count += msg.TransferRaw(this, d);
                // For a media storage directory read, the SOP instance UID is copied from the meta
                // group into the dataset.
                if (d == Direction.READ && meta.Element(Keyword.MediaStorageSOPClassUID).String.Equals(UIDs.SOPClasses.MediaStorageDirectory))
                {
                    msg.AddStringWithoutValidation(Keyword.SOPInstanceUID, meta.Element(Keyword.MediaStorageSOPInstanceUID).String);
                }
            }
            else
            {
                if (d == Direction.READ)
                {
                    // Skip the four-byte "DICM" marker at offset zero when only the marker was found.
                    totalin = dicmOnly ? 4 : 0;
                    buffers.SetPositionIn(DataType.DATA, (uint)totalin);
                }
                if (!string.IsNullOrEmpty(msg.OverrideTS))
                {
                    SetTransferSyntax(msg.OverrideTS);
                }
                if (d == Direction.READ)
                {
                    DataEnd = GetLength();
                }
                count += msg.TransferRaw(this, d);
            }

            if (d == Direction.READ)
            {
                // The meta group read here, or null for a non-Part 10 stream, is kept on the
                // dataset.
                msg.m_command = meta;
                if (msg.IsDicomDir(d))
                {
                    // Directory datasets get their child records built after the whole stream is
                    // read.
                    msg.MakeChildren(this);
                }
            }
            if (!IsDeflated)
            {
                Flush(DataType.DATA, d, true);  // and we need this data flushed to client.
            }
            return count;
        }
        /// <summary>
        /// Compares the signature byte by byte from the index where its first byte matched,
        /// returning at the first mismatch.
        /// </summary>
        private void CheckFilesignature(byte[] header, byte[] fileSignature, int matchedFirstIndex)
        {
            for (int i = 0; i < fileSignature.Length; i++)
            {
                if (fileSignature[i] != header[matchedFirstIndex + i])
                {
                    return;
                }
            }

            // Only a full signature match reaches here; the exception is thrown if suspicious
            // preambles are configured to fail, otherwise it is only logged.
            var ex = new DicomException(572);
            if (DicomGlobal.FailOnSuspiciousPreamble)
            {
                throw ex;
            }
            CLogger.Log(this, Direction.READ, LogLevel.WARNING, ex.Message);
        }
        /// <summary>
        /// A null or empty syntax falls back to explicit VR little endian.
        /// </summary>
        private void SetStorageSyntax(string TransferSyntax)
        {
            if (string.IsNullOrEmpty(TransferSyntax))
            {
                StorageSyntax = UIDs.TransferSyntaxes.ExplicitVRLittleEndian;
                return;
            }
            StorageSyntax = TransferSyntax;
        }
        /// <summary>
        /// Sets up the write state, registers Quality for the chosen storage syntax in qmap, and
        /// then runs Transfer.
        /// </summary>
        internal void StoreMessage(Direction d, DicomDataSet msg, bool isPt10, string TransferSyntax, object Quality, DicomDataSet metaHeader)
        {
            CLogger.Log(this, WelroVo.Enums.LogLevel.DEBUG, "Start of StoreMessage");
            isPart10 = isPt10;
            MetaHeader = metaHeader;
            SetStorageSyntax(TransferSyntax);
            qmap.Add(StorageSyntax, Quality);
            Transfer(msg, d);
            CLogger.Log(this, WelroVo.Enums.LogLevel.DEBUG, "Start of StoreMessage");
        }
    }
}
