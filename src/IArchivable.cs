/// <summary>
/// Data that can be archived: kept, but no longer offered in the game.
/// </summary>
public interface IArchivable
{
    bool IsArchived { get; }
}
