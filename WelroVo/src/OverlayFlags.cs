/// <summary>
/// Overlay parts as distinct bit values 1, 2 and 4, combinable by OR.
/// </summary>
internal enum OverlayFlags
{
    Border = 1,
    Text = 2,
    Mask = 4
}
