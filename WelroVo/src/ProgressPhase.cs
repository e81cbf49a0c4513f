/// <summary>
/// Phase of a progress report: starting, updating or completed.
/// </summary>
internal enum ProgressPhase
{
    Start = 0,
    Update = 1,
    Complete = 2
}
