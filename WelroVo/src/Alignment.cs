/// <summary>
/// Horizontal placement choice: left, center or right, numbered 0 to 2.
/// </summary>
internal enum Alignment
{
    Left = 0,
    Center = 1,
    Right = 2
}
