/// <summary>
/// Selects luma, chroma or both; Both (3) is Luma (1) and Chroma (2) combined.
/// </summary>
internal enum ChannelMask
{
    Luma = 1,
    Chroma = 2,
    Both = 3
}
