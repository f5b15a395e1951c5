/// <summary>
/// Exposes the class an unlockable belongs to, both as an object and as an id, and its unlock
/// level.
/// </summary>
public interface IUnlockableData
{
    ClassData GetLinkedClass();
    string GetLinkedClassID();
    int GetUnlockLevel();
}
