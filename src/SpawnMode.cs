/// <summary>
/// Explicit values are declared out of order: FrontSlot is 0, BackSlot 1 and SelectedSlot 3, with 2
/// unused.
/// </summary>
public enum SpawnMode
{
    BackSlot = 1,
    FrontSlot = 0,
    SelectedSlot = 3
}
