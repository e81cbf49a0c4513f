/// <summary>
/// Numeric response codes; a member with no explicit value takes the previous value plus one, so
/// Code81 is 81.
/// </summary>
enum ResponseCode
{
    Code16 = 16,
    Code32 = 32,
    Code33 = 33,
    Code48 = 48,
    Code64 = 64,
    Code80 = 80,
    Code81,
    Code82,
    Code84 = 84,
    Code85,
    Code86,
    Code88 = 88,
    Code89
}
