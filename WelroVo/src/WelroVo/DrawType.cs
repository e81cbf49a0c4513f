/*
 * Internal drawing types, NODRAWTYPE first at zero, then colour, palette, monochrome and YBR
 * variants.
 */
namespace WelroVo
{
    enum DrawType
    {
        NODRAWTYPE,
        RGB,
        BGR,
        YBR,
        PALETTE8,
        PALETTE16,
        MONO8,
        MONO16,
        MONO32,
        UNCHANGED,
        YBR_ICT,
        YBR_RCT,
        RGB16
    }
}
