namespace WelroVo.Enums;

/// <summary>
/// Defines the <see cref="QueryRoot" />
/// </summary>
public enum QueryRoot : int
{
    /// <summary>
    /// Defines the None
    /// </summary>
    None = 0,

    /// <summary>
    /// Defines the Patient
    /// </summary>
    Patient = 1,

    /// <summary>
    /// Defines the Study
    /// </summary>
    Study = 2,

    /// <summary>
    /// Defines the CompositeInstance
    /// </summary>
    CompositeInstance = 4,

    /// <summary>
    /// Defines the PatientStudyOnly
    /// </summary>
    PatientStudyOnly = 9,

    /// <summary>
    /// Defines the ModalityWorklist
    /// </summary>
    ModalityWorklist = 10,

    /// <summary>
    /// Defines the GeneralPurposeWorklist
    /// </summary>
    GeneralPurposeWorklist = 11,

    /// <summary>
    /// Defines the UnifiedProcedureStep
    /// </summary>
    UnifiedProcedureStep = 12
}
