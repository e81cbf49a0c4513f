/*
 * Flag set of cache kinds; All is 255, which covers both defined bits and more.
 */
using System;

namespace WelroVo.Enums
{
    [Flags] 
    public enum CacheTypes
    {
        None = 0,
        PixelData = 1,
        CompressedData = 2,
        All = 255
    }
}
