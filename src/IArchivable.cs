/// <summary>
/// Data that can be archived: still loaded, but left out of what the game offers.
/// </summary>
public interface IArchivable
{
    bool IsArchived { get; }
}
