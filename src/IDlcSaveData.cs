/// <summary>
/// Marks the save data that a DLC keeps of its own.
/// </summary>
public interface IDlcSaveData
{
}
