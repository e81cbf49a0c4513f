/// <summary>
/// Seven levels valued one to seven, so the default zero is not a named member.
/// </summary>
enum ImageLevel
{
    Level1 = 1,
    Level2,
    Level3,
    Level4,
    Level5,
    Level6,
    Level7 = 7
}
