/// <summary>
/// Three buffer settings, Low, Medium and High, valued zero to two.
/// </summary>
enum BufferMode
{
    Low,
    Medium,
    High
}
