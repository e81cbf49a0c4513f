/*
 * Holds the user identity data exchanged during association negotiation and serialises it in one
 * method. Each field goes through AssociationBase calls that take a ProcessPhase, and numeric
 * values are passed by ref, so the same sequence of steps serves whichever transfer direction the
 * phase selects. A Level1 PDU carries the identity type, response type and primary and secondary
 * fields. Any other PDU carries only the server response.
 */
using WelroVo;
using WelroVo.Enums;

namespace WelroVo.Internal
{
	/// <include file="Documentation/Doc.xml" path='//Class[@name="DicomUserIdentity"]/ClassInfo/*' />
	public class DicomUserIdentity
	{
		#region Private Fields

		/// <summary>
		/// Both enum values are kept as raw bytes so they can be passed by ref to ReadByteValue.
		/// </summary>
		private byte _identityType = 0;
		private byte _reponseType = 0;
		private byte[] _primaryField = null;
		private byte[] _secondaryField = null;
		private byte[] _serverResponse = null;

		#endregion

		#region Public Properties
		/// <include file="Documentation/Doc.xml" path='//Class[@name="DicomUserIdentity"]/Property[@name="IdentityType"]/*' />
		public UserIdentityType IdentityType
		{
			get 
			{	
				return (UserIdentityType) _identityType;	
			}
			set
			{
				_identityType = (byte) value;
			}
		}

		/// <include file="Documentation/Doc.xml" path='//Class[@name="DicomUserIdentity"]/Property[@name="ResponseType"]/*' />
		public UserIdentityResponseType ResponseType
		{
			get 
			{	
				return (UserIdentityResponseType) _reponseType;	
			}
			set
			{
				_reponseType = (byte) value;
			}
		}

		/// <include file="Documentation/Doc.xml" path='//Class[@name="DicomUserIdentity"]/Property[@name="PrimaryField"]/*' />
		public byte[] PrimaryField 
		{
			get 
			{	
				return _primaryField;	
			}
			set
			{
				_primaryField = value;
			}

		}

		/// <include file="Documentation/Doc.xml" path='//Class[@name="DicomUserIdentity"]/Property[@name="SecondaryField"]/*' />
		public byte[] SecondaryField 
		{
			get 
			{	
				return _secondaryField;	
			}
			set
			{
				_secondaryField = value;
			}

		}

		/// <include file="Documentation/Doc.xml" path='//Class[@name="DicomUserIdentity"]/Property[@name="ServerResponse"]/*' />
		public byte[] ServerResponse
		{
			get 
			{	
				return _serverResponse;	
			}
			set
			{
				_serverResponse = value;
			}

		}



		#endregion
		#region Internal Methods

		/// <summary>
		/// Returns the summed byte counts reported by each association call, starting with the
		/// one-byte item type.
		/// </summary>
		internal uint WriteUserIdentity(AssociationBase association, ProcessPhase phase)
		{
			ImageLevel pduType = (ImageLevel) association.CurrentPduType;

			uint pdu_length = 0;
			ushort i_length = 0;

			int typeOffset = 0;
			int primaryOffset = 0;
			int secondaryOffset = 0;
			int responseOffset = 0;

			// When the phase is Unset, the item-type byte is counted but not transferred.
			if (phase != ProcessPhase.Unset)
			{
				byte[] itemType = new byte[1];
				// Level1 uses 0x58 and every other level uses 0x59.
				itemType[0] = (byte) (pduType == ImageLevel.Level1 ? 0x58 : 0x59);
				pdu_length += association.TransferValue(phase, itemType, ref typeOffset, 1, WorkflowState.Paused, 0);
			}
			else
			{
				pdu_length = 1;
			}

			pdu_length += association.WriteUInt16Value(phase, 1, WorkflowState.Paused);

			if (pduType == ImageLevel.Level1)
			{
				if (phase != ProcessPhase.Unset)
				{
					// The 6 covers the identity type, the response type and the two 2-byte length
					// fields. For example, a 5-byte user name plus an 8-byte password gives
					// 6+5+8=19.
					i_length = (ushort) (6 + _primaryField.Length);

					if (IdentityType == UserIdentityType.UserNameAndPassword)
					{
						// A password identity without a secondary field fails with code 551 before
						// anything is counted for this item.
						if (_secondaryField == null) throw new DicomException(551, IdentityType.ToString());
						i_length = (ushort) (i_length + _secondaryField.Length);
					}
				}

				// In Unset the length is not computed above and is only filled through the ref
				// argument.
				pdu_length += association.ReadStructValue<ushort>(phase, ref i_length, WorkflowState.Paused, 2);

				pdu_length += association.ReadByteValue(phase, ref _identityType, WorkflowState.Paused);
				pdu_length += association.ReadByteValue(phase, ref _reponseType, WorkflowState.Paused);

				// primary field

				ushort pf_length = (ushort) (_primaryField != null ? _primaryField.Length : 0);
				pdu_length += association.ReadStructValue<ushort>(phase, ref pf_length, WorkflowState.Paused, 2);
				pdu_length += association.TransferValue(phase, _primaryField, ref primaryOffset, pf_length, WorkflowState.Idle, 0);

				ushort sf_length = (ushort) (_secondaryField != null ? _secondaryField.Length : 0);
				pdu_length += association.ReadStructValue<ushort>(phase, ref sf_length, WorkflowState.Paused, 2);
				pdu_length += association.TransferValue(phase, _secondaryField, ref secondaryOffset, sf_length, WorkflowState.Idle, 0);

				return pdu_length;
			}

			ushort sr_length = 0;
			// The server response is only counted for identity types other than UserName and
			// UserNameAndPassword. Otherwise its length stays 0.
			if (_serverResponse != null && IdentityType != UserIdentityType.UserName && IdentityType != UserIdentityType.UserNameAndPassword)
				sr_length = (ushort) _serverResponse.Length;

			// For example, a 10-byte response gives an item length of 2+10=12.
			i_length = (ushort) (2 + sr_length);
			pdu_length += association.ReadStructValue<ushort>(phase, ref i_length, WorkflowState.Paused, 2);
			pdu_length += association.ReadStructValue<ushort>(phase, ref sr_length, WorkflowState.Paused, 2);
			pdu_length += association.TransferValue(phase, _serverResponse, ref responseOffset, sr_length, WorkflowState.Paused, 0);

			// After an Unset pass, an empty response array is replaced with null, so callers see
			// null when no response is present.
			if (phase == ProcessPhase.Unset && _serverResponse != null && _serverResponse.Length == 0)
				_serverResponse = null;

			return pdu_length;
		}

		#endregion
	}
}
