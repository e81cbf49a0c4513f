using System.Collections.Generic;
using WelroVo.Validation;

namespace WelroVo
{
	class ValidationChain
	{
		internal bool ThrowOnError;
		internal ValidationOptions ValidationOptions;
        internal List<ValidationException> list = new List<ValidationException>();

        internal ValidationChain(bool throwonerror,ValidationOptions validationOption)
		{
			ThrowOnError=throwonerror;
			ValidationOptions=validationOption;
        }

        /// <summary>
        /// In throwing mode the error is raised at once and never reaches the list.
        /// </summary>
        internal void Add(ValidationException e)
        {
            if (ThrowOnError) throw e;
            list.Add(e);
        }

    }
}
