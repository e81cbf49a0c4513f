/// <summary>
/// Four phases, from Unset at zero, the default, through Pending, Active and Finished.
/// </summary>
enum ProcessPhase
{
    Unset,
    Pending,
    Active,
    Finished
}
