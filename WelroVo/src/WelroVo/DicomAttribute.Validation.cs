/*
 * Checks a DICOM attribute's value against the options in a ValidationContext, adding each problem
 * to the context as a ValidationException and logging it as an error. Validate is the entry point:
 * it returns early when options are None, data is null, or the attribute is private and private
 * attributes are not checked. Otherwise it sends text and string VRs to ValidateValue and counts
 * binary values for RunValidationRules. ValidateValue splits the value into parts, checks each one
 * with ValidateLength and the validators from GetValidators, and then looks for non-ASCII
 * characters.
 */
#pragma warning disable CA1416
#pragma warning disable 1572, 1591, 1573
namespace WelroVo {
	#region Using directives
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Resources;
	using WelroVo.Enums;
	using WelroVo.Internal;
	using WelroVo.Validation;
	#endregion
	/// <summary>
	/// Class that encapsulates the notion of an attribute in the DICOM world.
	/// </summary>
	public partial class DicomAttribute : IDisposable {
		#region Constants
		private const ushort VrDA = 0x4441;
		private const ushort VrTM = 0x544D;
		private const ushort VrDT = 0x4454;
		private const ushort VrPN = 0x504E;
		private const ushort VrLT = 0x4C54;
		private const ushort VrST = 0x5354;
		private const ushort VrUT = 0x5554;
		#endregion
		internal void ValidateValue(ValidationContext context, string value, Stack<ItemLocation> locations) {
			ValidationOptions options = context.Options;
			// In query mode, a date or time value containing a hyphen is treated as a range. Its
			// length is checked as a whole, and the first validator whose Matches accepts it
			// records one error and ends the check. Otherwise each non-empty part is validated
			// again, so "20200101-20201231" checks two values and "-20201231" checks one.
			if (options.ForQuery && (VR2 == VrDA || VR2 == VrTM || VR2 == VrDT) && value.Contains("-")) {
				ValidateLength(context, locations, 0, value, VR2.MaxLength(options));
				foreach (Validator validator in GetValidators) {
					if (validator.Matches(value)) {
						ValidationException rangeError = new ValidationException(validator.Position, value, this, locations, 0);
						context.AddException(rangeError);
						DicomLogger.LogHexChars(null, ProcessPhase.Unset, LogLevel.ERROR, OffendingAttributeMessage, rangeError.Message);
						return;
					}
				}
				string[] rangeParts = value.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < rangeParts.Length; i++) {
					ValidateValue(context, rangeParts[i], locations);
				}
				return;
			}
			if (options.DataLength) {
				string[] subStrings = new string[] { value };
				if (VR2 == VrPN) {
					// More than two '=' signs records error 810, but splitting and checking still
					// go on: "A=B=C=D" gives the error and then four parts.
					if (value.Count(c => c == '=') > 2) {
						ValidationException groupError = new ValidationException(810, value, this, locations, 0);
						context.AddException(groupError);
						DicomLogger.LogHexChars(null, ProcessPhase.Unset, LogLevel.ERROR, OffendingAttributeMessage, groupError.Message);
					}
					subStrings = value.Split('=');
				} else if (VR2 != VrLT && VR2 != VrST && VR2 != VrUT) {
					subStrings = value.Split('\\');
				}
				for (int index = 0; index < subStrings.Length; index++) {
					string text = subStrings[index];
					uint maxLen = VR2.MaxLength(options);
					ValidateLength(context, locations, index, text, maxLen);
					foreach (Validator validator in GetValidators) {
						// A validator whose Validate returns true counts as a failure, but it is
						// reported only when Detailed is set.
						if (options.Detailed && validator.Validate(text)) {
							ValidationException ex = new ValidationException(validator.Position, text, this, locations, index);
							context.AddException(ex);
							DicomLogger.LogHexChars(null, ProcessPhase.Unset, LogLevel.ERROR, OffendingAttributeMessage, ex.Message);
						}
					}
				}
			}
			// Non-ASCII text is flagged only when the parent's validation data set has an empty
			// Specific Character Set.
			if (options.CharacterSet
				&& string.IsNullOrEmpty(ParentDataSet.ValidationDataSet[WelroVo.Enums.Keyword.SpecificCharacterSet].String)
				&& NonAsciiPattern.IsMatch(value)) {
				ValidationException charsetError = new ValidationException(801, value, this, locations, 0);
				context.AddException(charsetError);
				DicomLogger.LogHexChars(null, ProcessPhase.Unset, LogLevel.ERROR, OffendingAttributeMessage, charsetError.Message);
			}
		}
		private void ValidateLength(ValidationContext context, Stack<ItemLocation> locations, int index, string value, uint maxLength) {
			// A length equal to the limit passes; anything longer records error 802 with the VR
			// and the limit.
			if (value.Length <= maxLength) {
				return;
			}
			ValidationException ex = new ValidationException(802, value, VR2.ToString(), maxLength.ToString(), this, locations, index);
			context.AddException(ex);
			DicomLogger.LogHexChars(null, ProcessPhase.Unset, LogLevel.ERROR, OffendingAttributeMessage, ex.Message);
		}
		internal void Validate(ValidationContext context, string value, Stack<ItemLocation> locations) {
			ValidationOptions options = context.Options;
			if (options.Equals(ValidationOptions.None)) {
				return;
			}
			if (data == null) {
				return;
			}
			if (!options.PrivateAttributes && IsPrivate) {
				return;
			}
			if (VR2.IsText) {
				ValidateValue(context, value, locations);
				return;
			}
			if (VR2.IsString) {
				// The value count is the number of backslash-separated parts, so "A\B\C" counts as
				// 3.
				RunValidationRules(context, value.Split('\\').Length, value, locations);
				ValidateValue(context, value, locations);
				return;
			}
			// Empty binary data is skipped before the division, which turns the byte length into
			// an element count; for example, 8 bytes with a size of 2 gives 4.
			if (data.Length == 0) {
				return;
			}
			bool isSigned;
			int size;
			TypeCode typeCode;
			ParseVrTypeCode(out isSigned, out size, out typeCode);
			int count = data.Length / size;
			RunValidationRules(context, count, value, locations);
		}
	}
}
