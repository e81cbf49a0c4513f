/*
 * Enumerates parse modes; ParseNoThrowAsString's value 3 equals ParseNoThrow (1) ORed with String
 * (2).
 */
namespace WelroVo.Enums
{
    public enum ParseOptions
    {
        ParseThrow = 0,
        ParseNoThrow = 1,
        String = 2,
        ParseNoThrowAsString = 3,
    }
}
