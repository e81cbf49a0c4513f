/// <summary>
/// Stages of a decode from Idle through Rendering, with Failed as 5.
/// </summary>
internal enum DecodeState
{
    Idle = 0,
    Loading = 1,
    Ready = 2,
    Decoding = 3,
    Rendering = 4,
    Failed = 5
}
