/*
 * Turns each licensed function into a parameterless check. Each check passes the matching
 * LicencedFunctions value to LicenceManager.EnsureFunctionLicenced. Callers guard an operation
 * with one call and never name the enum value themselves.
 */
using WelroVo.Enums;

/// <summary>
///  Checks that individual functions are covered by the licence.
/// </summary>
internal static class LicenceChecks
{
    internal static void CheckReadLicence()
    {
        LicenceManager.EnsureFunctionLicenced(LicencedFunctions.Read);
    }
    internal static void CheckWriteLicence() => LicenceManager.EnsureFunctionLicenced(LicencedFunctions.Write);
    internal static void CheckInitiatorLicence() => LicenceManager.EnsureFunctionLicenced(LicencedFunctions.Initiator);
    internal static void CheckAcceptorLicence() => LicenceManager.EnsureFunctionLicenced(LicencedFunctions.Acceptor);
    internal static void CheckCompositeScpLicence() => LicenceManager.EnsureFunctionLicenced(LicencedFunctions.CompositeSCP);
    internal static void CheckNormalisedScpLicence() => LicenceManager.EnsureFunctionLicenced(LicencedFunctions.NormalisedSCP);

}
