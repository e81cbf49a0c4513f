namespace WelroVo.Validation
{
    /// <summary>
    /// Which validation rules a data set applies. A new instance checks value lengths and the
    /// character set; None checks nothing, All everything, Query everything with the query rules.
    /// Two instances with the same switches are equal.
    /// </summary>
    public record class ValidationOptions
    {
        /// <summary>Value lengths against the VR's maximum, and person-name component groups.</summary>
        public bool DataLength { get; set; } = true;

        /// <summary>Non-ASCII text in a data set that declares no Specific Character Set.</summary>
        public bool CharacterSet { get; set; } = true;

        /// <summary>The VR's format rules and the value-multiplicity checks.</summary>
        public bool Detailed { get; set; }

        /// <summary>Private attributes are validated too.</summary>
        public bool PrivateAttributes { get; set; }

        /// <summary>Private sequences are descended into.</summary>
        public bool PrivateSequences { get; set; }

        /// <summary>Query rules: ranges allowed, one value and one sequence item only.</summary>
        public bool ForQuery { get; set; }

        public static ValidationOptions None => new ValidationOptions { DataLength = false, CharacterSet = false };

        public static ValidationOptions All => new ValidationOptions { Detailed = true, PrivateAttributes = true, PrivateSequences = true };

        public static ValidationOptions Query => All with { ForQuery = true };
    }
}
