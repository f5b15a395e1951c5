/// <summary>
/// Frame types with explicit values; None is -1, so Default at 0 is a real frame, not the empty
/// one.
/// </summary>
public enum MasteryFrameType
{
    None = -1,
    Default = 0,
    Metallic = 1,
    Pyre = 2,
    HeavenThrone = 3,
    Prismatic = 4
}
