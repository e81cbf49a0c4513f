using System;

namespace WelroVo.EventArguments
{
  /// <summary>
  /// Attributes of a C-STORE request.
  /// </summary>
  public class CStoreRequestArgs : EventArgs
  {
    /// <summary>
    /// Every field except the association is set only from inside the assembly, so handlers see
    /// these values as read-only.
    /// </summary>
    private string affectedSOPClassUID;
    private ushort commandField;
    private ushort messageID;
    private ushort priority;
    /// <summary>
    /// The name is used as it stands by the public property, so renaming it would break callers.
    /// </summary>
    private ushort commondDataSetType;
    private string affectedSOPInstanceUID;
    /// <summary>
    /// Stays null when the request carries no Move-Originator AE Title, so handlers must check
    /// before using it.
    /// </summary>
    private string moveOriginatorAET;
    /// <summary>
    /// Stays zero when no move originator is given, which cannot be told apart from a real message
    /// ID of zero.
    /// </summary>
    private ushort moveOriginatorMessageID;

    /// <summary>
    /// The association is fixed at construction and is the only value not filled in after the
    /// instance is created.
    /// </summary>
    private readonly DicomAssociation association;

    /// <summary>
    /// Gets the Affected SOP Class UID of the request. This is the UID of the SOP Class of the object being stored.
    /// </summary>
    public string AffectedSOPClassUID
    {
      get { return this.affectedSOPClassUID; }
      internal set { this.affectedSOPClassUID = value; }
    }

    /// <summary>
    /// Gets the Command Field identifying the command. 
    /// </summary>
    public ushort Command { get { return this.commandField; } internal set { this.commandField = value; } }

    /// <summary>
    /// Gets the MessageID value. This is a number identifying the message. 
    /// </summary>
    public ushort MessageID { get { return this.messageID; } internal set { this.messageID = value; } }

    /// <summary>
    ///  Gets the Priority of the request.
    /// </summary>
    public ushort Priority { get { return this.priority; } internal set { this.priority = value; } }

    /// <summary>
    /// Gets the Command Data Set Type.
    /// </summary>
    public ushort CommondDataSetType { get { return this.commondDataSetType; } internal set { this.commondDataSetType = value; } }

    /// <summary>
    /// Gets the affected SOP instance UID.
    /// </summary>
    public string AffectedSOPInstanceUID
    {
      get { return this.affectedSOPInstanceUID; }
      internal set { this.affectedSOPInstanceUID = value; }
    }

    /// <summary>
    /// Gets the move originator's AE title. This a value of the Move-Originator AE Title for the request if provided in the request.
    /// </summary>
    public string MoveOriginatorAET
    {
      get { return this.moveOriginatorAET; }
      internal set { this.moveOriginatorAET = value; }
    }

    /// <summary>
    /// Gets the Message ID of the move originator that caused this C-STORE request.
    /// </summary>
    public ushort MoveOriginatorMessageID
    {
      get { return this.moveOriginatorMessageID; }
      internal set { this.moveOriginatorMessageID = value; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CStoreRequestArgs"/> class.
    /// </summary>
    /// <param name="association">The association.</param>
    internal CStoreRequestArgs(DicomAssociation association)
    {
      // The argument is stored unchecked, so Association can be null if the caller passes null.
      this.association = association;
    }

    /// <summary>
    /// Gets the association information.
    /// </summary>
    public DicomAssociation Association { get { return this.association; } }
  }
}
