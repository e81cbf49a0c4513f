/// <summary>
/// Three scan positions, First, Second and Third, valued zero to two.
/// </summary>
enum ScanOrder
{
    First,
    Second,
    Third
}
