/*
 * Gathers validation failures into a list, or throws the first one at once when ThrowOnError is
 * set.
 */
using System.Collections.Generic;
using WelroVo.Validation;

namespace WelroVo
{
	class ValidationContext
	{
		internal bool ThrowOnError;
		internal ValidationOptions Options;
        internal List<ValidationException> ExceptionList = new List<ValidationException>();

        internal ValidationContext(bool throwonerror,ValidationOptions validationOption)
		{
			ThrowOnError=throwonerror;
			Options=validationOption;
        }

        internal void AddException(ValidationException e)
        {
            // When throwing, the exception is not added to ExceptionList.
            if (ThrowOnError) throw e;
            ExceptionList.Add(e);
        }

    }
}
