/// <summary>
/// Holds five integer constants, Slot0 to Slot4, valued zero through four.
/// </summary>
struct ConstantSlots
{
    internal const int Slot0 = 0;

    internal const int Slot1 = 1;

    internal const int Slot2 = 2;

    internal const int Slot3 = 3;

    internal const int Slot4 = 4;
}
