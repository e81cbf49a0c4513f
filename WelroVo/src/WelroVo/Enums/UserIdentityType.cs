namespace WelroVo.Enums;

/// <summary>
/// The <see cref="UserIdentityType"/> enumeration
/// </summary>
public enum UserIdentityType : byte
{
    /// <summary>
    /// User name only
    /// </summary>
    UserName = 1,

    /// <summary>
    /// User name and password
    /// </summary>
    UserNameAndPassword = 2,

    /// <summary>
    /// Kerberos (Wether opaque as defined in PS3.8 Section 9.3.6.2, or as defined in http://docs.oasis-open.org/wss/v1.1/wss-v1.1-spec-errata-os-SOAPMessageSecurity.pdf )
    /// </summary>
    Kerberos = 3,

    /// <summary>
    /// SAML Assertion as defined in http://docs.oasis-open.org/wss/v1.1/wss-v1.1-spec-errata-os-SOAPMessageSecurity.pdf
    /// </summary>
    SamlAssertion = 4,

    /// <summary>
    /// JSON Web Token as defined in https://tools.ietf.org/html/rfc7519
    /// </summary>
    JsonWebToken = 5
}
