/// <summary>
/// Adds no members of its own; all behaviour comes from LockGuard.
/// </summary>
internal class ViewerState : LockGuard
{
    internal ViewerState()
    {
    }
}
