/// <summary>
/// Item found by its English name in searches that reports if archived.
/// </summary>
public interface ICheatSearchable
{
	bool IsArchived { get; }

	string Cheat_GetNameEnglish();
}
