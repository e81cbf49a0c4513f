/// <summary>
/// Six states valued in order, from Idle at zero through Starting, Running, Paused, Stopping and
/// Stopped.
/// </summary>
enum WorkflowState
{
    Idle,
    Starting,
    Running,
    Paused,
    Stopping,
    Stopped
}
