namespace WelroVo.Enums
{
    // Internal enumeration for working platform
    internal enum WorkingPlatform
    {
        /// <summary>
        /// Members rely on implicit numbering from zero, so inserting one shifts every later value.
        /// </summary>
        Windows,
        Linux,
        Mac,
        Mono
    };
}
