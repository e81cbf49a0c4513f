/*
 * Chooses the checks that apply to an attribute's value, based on the code held in VR2, and
 * defines the Validator that runs each check. A Validator holds an optional regex, which can be
 * negated, and an optional predicate. Validate reports true when either of them reports true. A
 * private DefaultAttribute subclass stands for an attribute that does not exist.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WelroVo
{
    public partial class DicomAttribute : IDisposable
    {

		/// <summary>
		/// Builds a new list on every read, so callers may change the result without affecting
		/// later reads. Codes that only break out of the switch, including any code not listed,
		/// yield an empty list.
		/// </summary>
		private IEnumerable<Validator> GetValidators
		{
			get
			{
				var validatorTypes = new List<Validator>();
				// The cast to ushort lets the switch compare against the CVRType constants as
				// plain numbers.
				switch ((ushort)VR2)
				{

					// Return empty lists
					case CVRType.AT:
					case CVRType.FD:
					case CVRType.FL:
					case CVRType.LT:
					case CVRType.OB:
					case CVRType.OD:
					case CVRType.OF:
					case CVRType.OL:
					case CVRType.OW:
					case CVRType.SL:
					case CVRType.SQ:
					case CVRType.SS:
					case CVRType.ST:
					case CVRType.UL:
					case CVRType.SV:
					case CVRType.US:
					case CVRType.UV:
						break;


					case CVRType.AE:
						validatorTypes.Add(CVRType.ValidatorAE);
						break;
					case CVRType.AS:
						validatorTypes.Add(CVRType.ValidatorAS);
						break;
					case CVRType.CS:
						validatorTypes.Add(CVRType.ValidatorCS);
						break;
					case CVRType.DA:
						validatorTypes.Add(CVRType.ValidatorDA);
						break;
					case CVRType.DS:
						validatorTypes.Add(CVRType.ValidatorDS);
						break;
					case CVRType.DT:
						validatorTypes.Add(CVRType.ValidatorDT);
						break;
					case CVRType.IS:
						validatorTypes.Add(CVRType.ValidatorIS);
						break;
					case CVRType.LO:
					case CVRType.UC:
						validatorTypes.Add(CVRType.Validator_NoBackslash);
						break;
					// PN runs the same backslash check as LO, UC and SH, plus a second check on
					// component delimiters.
					case CVRType.PN:
						validatorTypes.Add(CVRType.Validator_NoBackslash);
						validatorTypes.Add(CVRType.ValidatorPN_ExceedingComponentDelimeters);
						break;
					case CVRType.TM:
						validatorTypes.Add(CVRType.ValidatorTM);
						break;
					// UI gets five separate checks in this fixed order, so one value can trip
					// several of them.
					case CVRType.UI:
						validatorTypes.Add(CVRType.ValidatorUI_DOTStartEnd);
						validatorTypes.Add(CVRType.ValidatorUI_DOTDouble);
						validatorTypes.Add(CVRType.ValidatorUI_DOTMissing);
						validatorTypes.Add(CVRType.ValidatorUI_Leading0);
						validatorTypes.Add(CVRType.ValidatorUI_NonNumeric);
						break;
					case CVRType.UN:
						break;
					case CVRType.UR:
						validatorTypes.Add(CVRType.ValidatorUR);
						break;
					case CVRType.SH:
						validatorTypes.Add(CVRType.Validator_NoBackslash);
						break;
					default: break;
				}

				return validatorTypes;

			}
		}


        private class DefaultAttribute : DicomAttribute
        {

            /// <summary>
            /// The explicit cast picks the base constructor that takes a DicomDataSet, and passes
            /// null because the placeholder belongs to no data set.
            /// </summary>
            internal DefaultAttribute() : base((DicomDataSet)null) { }

            public override Boolean Exists => false;
        }


        /// <summary>
        /// Either the pattern or the predicate may be null, and Matches and Validate skip whichever
        /// one is missing.
        /// </summary>
        internal class Validator
		{
            internal Validator(Func<string, bool> validator,  int position) 
            {
                this.Position = position;
                SetValidator(validator);
            }

            internal Validator(Regex regPattern,  int position, bool negated = false)
            {
                SetPattern(regPattern);
                this.Position = position;
                SetNegated(negated);
            }

            internal Validator( Func<string, bool> validator,  Regex regPattern,  int position, bool negated = false)
            {
                this.Position = position;
                SetPattern(regPattern);
                SetValidator(validator);
                SetNegated(negated);
            }
        

			/// <summary>
			/// With no pattern this returns false, so a predicate-only validator relies on
			/// Validate. Negation flips only the regex result, so a negated pattern reports true
			/// when the value does not match.
			/// </summary>
			internal Boolean Matches(String tag_Value)
			{
                Boolean result = false;

                if (GetPattern() != null)
                {
                    Boolean match = GetPattern().IsMatch(tag_Value);
                    if (GetNegated())
                        match = !match;
                    result |= match;
                }

				return result;


			}

            /// <summary>
            /// The predicate still runs when the pattern has already matched, because |= does not
            /// short-circuit. For example, a matching pattern and a predicate returning false still
            /// give true.
            /// </summary>
            internal Boolean Validate(String tag_Value)
            {
                Boolean result = Matches(tag_Value);
                if (GetValidator() != null)
                {
                    result |= GetValidator()(tag_Value);
                }

                return result;


            }

            /// <summary>
            /// Stored by every constructor but never read inside this class.
            /// </summary>
            internal int Position;
            private Func<string, bool> validator;
            private Regex pattern;
            private Boolean negated;

            private Func<string, bool> GetValidator()
            {
                return validator;
            }

            private void SetValidator(Func<string, bool> value)
            {
                validator = value;
            }

            private Regex GetPattern()
            {
                return pattern;
            }

            private void SetPattern(Regex value)
            {
                pattern = value;
            }

            private Boolean GetNegated()
            {
                return negated;
            }

            private void SetNegated(Boolean value)
            {
                negated = value;
            }

        }

    }
}
