/// <summary>
/// Exposes a mastery criterion's unlock state, instructions, progress string, and current and
/// target counts.
/// </summary>
public interface IUnlockedMasteryCriteria
{
    bool IsUnlocked();
    string GetUnlockInstructions();
    string GetProgressString();
    int GetTargetUnlockCount();
    int GetCurrentCount();
}
