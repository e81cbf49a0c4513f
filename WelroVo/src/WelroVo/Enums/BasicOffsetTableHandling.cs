/*
 * Four basic offset table handling choices, from Omit at zero to CompressTwice at three.
 */
namespace WelroVo.Enums
{
    public enum BasicOffsetTableHandling
    {
        Omit = 0,
        Seek = 1,
        CompressAndCache = 2,
        CompressTwice = 3
    }
}
