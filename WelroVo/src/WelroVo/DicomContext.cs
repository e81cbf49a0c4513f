/*
 * Holds one presentation context of a DICOM association (its abstract syntax, the offered transfer
 * syntaxes, the accepted one, a rejection reason and an identifier) and encodes or decodes it as a
 * request or accept item through Serialize. The Side field decides which changes are allowed:
 * offering syntaxes needs BufferMode.Low, while accepting or rejecting needs BufferMode.Medium.
 * Role selection and extended negotiation are not stored in the context but found by abstract
 * syntax in the shared UserInformation object. Contexts built over the same user information
 * therefore see and change the same entries, and CloneWithUserInfo rebinds a copy to other user
 * information.
 */
namespace WelroVo
{
    using System;
    using System.Collections.Generic;
    using WelroVo.Enums;

    /// <summary>
    /// DicomContext - the definition of the characteristics of an association between
    /// client and server
    /// </summary>
    public class DicomContext
    {
        /// <summary>
        /// Key for the role selection and extended negotiation lookups as well as the encoded
        /// value; Serialize fills it in when it compares equal to an empty UID.
        /// </summary>
        internal AssociationBase.AbstractSyntaxItem AbstractSyntaxItem;
        /// <summary>
        /// Compared with BufferMode.Low and BufferMode.Medium to allow or refuse the setters, and
        /// switched to BufferMode.High by Serialize after a non-request item.
        /// </summary>
        internal BufferMode Side;
        internal byte ContextIdentifier;
        /// <summary>
        /// Zero while the context counts as accepted; AcceptedTS zeroes it and Reject sets it.
        /// </summary>
        internal byte RejectReason;
        internal AssociationBase.TransferSyntaxItem AcceptedSyntaxItem;
        /// <summary>
        /// Kept in the order given, which is the order Serialize writes them.
        /// </summary>
        internal List<AssociationBase.TransferSyntaxItem> OfferedSyntaxItems;
        /// <summary>
        /// Selects the Serialize branch: 32 is handled as a request item, any other value as an
        /// accept item.
        /// </summary>
        internal byte ItemType;
        #region Private Members
        /// <summary>
        /// Shared with the association; the role and negotiation helpers search and append to its
        /// lists.
        /// </summary>
        AssociationBase.UserInformation userInformation;
        object tag;
        #endregion
        #region Internal Members
        /// <summary>
        /// Constructor - for use by network service
        /// </summary>
        internal DicomContext(byte itemType, BufferMode side, AssociationBase.UserInformation userInfo)
        {
            ItemType = itemType;
            // Starts with reason zero, blank syntax items and identifier zero, so a new context
            // reads as accepted until Reject runs or Serialize reads a reason.
            RejectReason = 0;

            AcceptedSyntaxItem = new AssociationBase.TransferSyntaxItem("");
            AbstractSyntaxItem = new AssociationBase.AbstractSyntaxItem("");
            OfferedSyntaxItems = new List<AssociationBase.TransferSyntaxItem>();

            ContextIdentifier = 0;

            Side = side;
            userInformation = userInfo;
        }
        /// <summary>
        /// Constructor taking the user information of the association
        /// </summary>
        internal DicomContext(AssociationBase.UserInformation userInfo)
        {
            // Only the user information is set; the syntax items and OfferedSyntaxItems stay null,
            // so a caller must assign them before any property or Serialize uses them.
            userInformation = userInfo;
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// Application assigned tag - you can use this to differentiate between different contexts (e.g. an object reference)
        /// </summary>
        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }
        /// <summary>
        /// The abstract syntax of this context - only valid for offered contexts
        /// </summary>
        public String AbstractSyntax
        {
            get
            {
                return DicomUid.ToUidString(AbstractSyntaxItem.Value);
            }
        }
        /// <summary>
        /// The agreed transfer syntax - only valid when context is accepted
        /// </summary>
        public String AcceptedTS
        {
            get
            {
                return DicomUid.ToUidString(AcceptedSyntaxItem.Value);
            }
            set
            {
                // Only a BufferMode.Medium context may choose the accepted syntax, and doing so
                // also undoes an earlier Reject by zeroing RejectReason.
                if (Side == BufferMode.Medium)
                {
                    AcceptedSyntaxItem.Value = DicomUid.FromString(value);
                    RejectReason = 0;
                }
                else
                    throw new DicomException((DicomStreamBase)null, 33);
            }
        }
        /// <summary>
        /// One or more transfer syntaxes offered by the client
        /// </summary>
        public String[] OfferedTS
        {
            get
            {
                String[] offered;
                int index;

                // A new array is built on each read, so changing the returned array does not alter
                // the offered list.
                offered = new String[OfferedSyntaxItems.Count];
                for (index = 0; index < OfferedSyntaxItems.Count; index++)
                {
                    offered[index] = DicomUid.ToUidString(OfferedSyntaxItems[index].Value);
                }
                return offered;
            }
            set
            {
                String[] syntaxes;
                int index;
                String syntax;

                // Replaces the whole list and drops null or empty entries, so an array of three
                // where one is null and one empty stores a single item; each kept entry is passed
                // through FromString and back through ToUidString before it is stored.
                if (Side == BufferMode.Low)
                {
                    OfferedSyntaxItems.Clear();
                    for (index = 0, syntaxes = value; index < syntaxes.Length; index++)
                    {
                        syntax = syntaxes[index];
                        if ((syntax != null) && (syntax != ""))
                            OfferedSyntaxItems.Add(new AssociationBase.TransferSyntaxItem(DicomUid.ToUidString(DicomUid.FromString(syntax))));
                    }
                }
                else
                    throw new DicomException((DicomStreamBase)null, 34);
            }
        }
        /// <summary>
        /// The ID associated with this presentation context
        /// Application must not set this
        /// </summary>
        public byte ContextID
        {
            get
            {
                return ContextIdentifier;
            }
        }
        /// <summary>
        /// Indicates whether the SCU role is supported on this connection
        /// </summary>
        public Boolean RequestorSCURole
        {
            // Even reading adds a role selection entry for this abstract syntax to the user
            // information when none matches yet.
            get
            {
                return GetOrAddRoleSelection().ScuRole;
            }
            set
            {
                GetOrAddRoleSelection().ScuRole = value;
            }
        }
        /// <summary>
        /// Indicates whether the SCP role is supported on this connection
        /// </summary>
        public Boolean RequestorSCPRole
        {
            get
            {
                return GetOrAddRoleSelection().ScpRole;
            }
            set
            {
                GetOrAddRoleSelection().ScpRole = value;
            }
        }
        /// <summary>
        /// The extended negotiation values
        /// </summary>
        public Byte[] ExtendedNegotiationValues
        {
            get
            {
                // Only a BufferMode.Low context creates a missing entry; on other sides the getter
                // returns null when nothing matches the abstract syntax.
                return GetOrAddExtendedNegotiation(Side == BufferMode.Low)?.Data;
            }
            set
            {
                AssociationBase.ExtendedNegotiationItem negotiation = GetOrAddExtendedNegotiation(Side == BufferMode.Low);
                // Reached when the side is not BufferMode.Low and no entry exists yet for this
                // abstract syntax.
                if (negotiation == null)
                    throw new DicomException(540);
                negotiation.Data = value;
            }
        }
        #endregion
        /// <summary>
        /// Shallow copy bound to other user information. The offered list gets its own copy, so
        /// adding to or clearing it on the clone leaves this context's list alone, and the clone's
        /// role and negotiation lookups go to the new user information.
        /// </summary>
        internal DicomContext CloneWithUserInfo(AssociationBase.UserInformation userInfo)
        {
            DicomContext context = (MemberwiseClone() as DicomContext);
            context.OfferedSyntaxItems = new List<AssociationBase.TransferSyntaxItem>(OfferedSyntaxItems);
            context.userInformation = userInfo;
            return context;
        }
        /// <summary>
        /// Rejects the presentation context (server only)
        /// </summary>
        /// <param name="Reason">Reason for rejection</param>
        public void Reject(Byte Reason)
        {
            // Only a BufferMode.Medium context may reject; the accepted syntax value is
            // overwritten along with setting the reason.
            if (Side == BufferMode.Medium)
            {
                RejectReason = Reason;
                AcceptedSyntaxItem.Value = DicomUid.FromString("");
            }
            else
                throw new DicomException((DicomStreamBase)null, 33);
        }
        /// <summary>
        /// Returns the first role selection whose SOP class UID equals the abstract syntax, and
        /// otherwise appends a new one, so repeated calls for one context reuse a single entry.
        /// </summary>
        internal AssociationBase.RoleSelectionItem GetOrAddRoleSelection()
        {
            AssociationBase.RoleSelectionItem selection;

            selection = null;
            foreach (AssociationBase.RoleSelectionItem candidate in userInformation.RoleSelections)
                if (DicomUid.AreEqual(candidate.SopClassUid, AbstractSyntaxItem.Value))
                {
                    selection = candidate;
                    break;
                }

            if (selection == null)
            {
                selection = new AssociationBase.RoleSelectionItem() { SopClassUid = AbstractSyntaxItem.Value };
                userInformation.RoleSelections.Add(selection);
            }

            return selection;
        }
        /// <summary>
        /// Same search as GetOrAddRoleSelection, run on the negotiation list; a new entry with
        /// empty data is added only when create is true, otherwise null comes back.
        /// </summary>
        internal AssociationBase.ExtendedNegotiationItem GetOrAddExtendedNegotiation(Boolean create)
        {
            AssociationBase.ExtendedNegotiationItem negotiation;

            negotiation = null;
            foreach (AssociationBase.ExtendedNegotiationItem candidate in userInformation.ExtendedNegotiations)
                if (DicomUid.AreEqual(candidate.Uid, AbstractSyntaxItem.Value))
                {
                    negotiation = candidate;
                    break;
                }

            if ((negotiation == null) && create)
            {
                negotiation = new AssociationBase.ExtendedNegotiationItem() { Uid = AbstractSyntaxItem.Value, Data = new Byte[0] };
                userInformation.ExtendedNegotiations.Add(negotiation);
            }

            return negotiation;
        }
        /// <summary>
        /// Returns the item's full size, which is the body length accumulated in length plus 4 for
        /// the header. In ProcessPhase.Unset the field calls take their values from the stream and
        /// OfferedSyntaxItems is filled from it; a ProcessPhase.Active pass is used to size the
        /// item.
        /// </summary>
        internal UInt16 Serialize(DicomStreamBase stream, ProcessPhase phase)
        {
            Byte itemType;
            Byte subItemType;
            UInt32 length;
            AssociationBase.ItemHeader header;
            AssociationBase.TransferSyntaxItem transferSyntax;

            length = 0;
            header = new AssociationBase.ItemHeader() { ItemType = ItemType };
            if (phase == ProcessPhase.Pending)
                header.Length = (UInt16)(Serialize(stream, ProcessPhase.Active) - 4);
            header.Write(stream, phase);
            length += stream.ReadByteValue(phase, ref ContextIdentifier, WorkflowState.Paused);
            length += stream.WriteUInt16Value(phase, (UInt16)1, WorkflowState.Paused);
            // For a request item the reason byte is forced to zero both before and after the
            // transfer, so a request never leaves a nonzero RejectReason behind.
            if (ItemType == 32)
                RejectReason = 0;
            length += stream.ReadByteValue(phase, ref RejectReason, WorkflowState.Paused);
            if (ItemType == 32)
                RejectReason = 0;
            length += stream.WriteUInt16Value(phase, (UInt16)1, WorkflowState.Paused);
            DicomLogger.LogFormattedInt(stream, phase, LogLevel.DETAILED, "  Presentation Context {0:G}", (int)ContextIdentifier);

            if (ItemType == 33) // Presentation context accept
            {
                if (RejectReason == 0)
                    DicomLogger.LogEntry(stream, phase, LogLevel.DETAILED, "    Accepted");
                else
                    DicomLogger.LogFormattedInt(stream, phase, LogLevel.DETAILED, "    Rejected - reason= {0:D}", (int)RejectReason);
            }

            if (ItemType == 32) // Presentation context request
            {
                // When reading, the sub-item type byte is consumed before the abstract syntax
                // item; an unexpected value is only logged and reading carries on.
                if (phase == ProcessPhase.Unset)
                {
                    itemType = 0;
                    stream.ReadByteValue(phase, ref itemType, WorkflowState.Paused);
                    if (itemType != 48) // Abstract syntax
                        DicomLogger.LogEntry(stream, phase, LogLevel.WARNING, "Non Abst - value = " + itemType.ToString());
                }
                // A context whose abstract syntax compares equal to an empty UID is given the
                // SecondaryCapture SOP class before encoding.
                if (DicomUid.AreEqual(AbstractSyntaxItem.Value, ""))
                    AbstractSyntaxItem.Value = DicomUid.FromString(UIDs.SOPClasses.SecondaryCapture);
                length += AbstractSyntaxItem.Write(stream, phase);
                DicomLogger.LogEntry(stream, phase, LogLevel.DETAILED, "    Abst Syntax=" + DicomUid.ToUidString(AbstractSyntaxItem.Value));

                if (phase == ProcessPhase.Unset)
                {
                    // Reads sub-items until the body length counted so far reaches the length from
                    // the header. Each one is parsed as a transfer syntax even when its type byte
                    // is not 64, and is appended to OfferedSyntaxItems.
                    while (length < header.Length)
                    {
                        subItemType = 0;
                        stream.ReadByteValue(phase, ref subItemType, WorkflowState.Paused);
                        if (subItemType != 64) // Transfer Syntax SubItem
                            DicomLogger.LogFormattedInt((ILogTarget)null, phase, LogLevel.ERROR, "Unknown type (should be Transfer Context item- {0:X})", (int)subItemType);
                        transferSyntax = new AssociationBase.TransferSyntaxItem();
                        length += transferSyntax.Write(stream, phase);
                        DicomLogger.LogEntry(stream, phase, LogLevel.DETAILED, "      Transfer Syntax=" + DicomUid.ToUidString(transferSyntax.Value));
                        OfferedSyntaxItems.Add(transferSyntax);
                    }
                }
                else
                {
                    foreach (AssociationBase.TransferSyntaxItem offered in OfferedSyntaxItems)
                    {
                        DicomLogger.LogEntry(stream, phase, LogLevel.DETAILED, "      Transfer Syntax=" + DicomUid.ToUidString(offered.Value));
                        length += offered.Write(stream, phase);
                    }
                }
            }
            else
            {
                // Defaults to 64 so that only reading can reach the else branch; outside
                // ProcessPhase.Unset the accepted syntax is always processed.
                subItemType = 64;
                if (phase == ProcessPhase.Unset)
                    stream.ReadByteValue(phase, ref subItemType, WorkflowState.Paused);
                if (subItemType == 64) // Transfer Syntax SubItem
                {
                    length += AcceptedSyntaxItem.Write(stream, phase);
                    DicomLogger.LogEntry(stream, phase, LogLevel.DETAILED, "      Transfer Syntax=" + DicomUid.ToUidString(AcceptedSyntaxItem.Value));
                }
                else
                {
                    DicomLogger.LogFormattedInt((ILogTarget)null, phase, LogLevel.ERROR, "Unknown type (should be Transfer Context item- {0:X})", (int)subItemType);
                    stream.RewindSegment(WorkflowState.Paused);
                }
                // Any non-request item moves the context to BufferMode.High, after which the
                // AcceptedTS and OfferedTS setters and Reject all throw.
                Side = BufferMode.High;
            }

            return (UInt16)(length + 4);
        }
    } // DicomContext
} // WelroVo
