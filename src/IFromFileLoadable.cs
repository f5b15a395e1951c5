/// <summary>
/// Object that loads itself from file with game data and save manager, returning bool.
/// </summary>
public interface IFromFileLoadable
{
	bool LoadFromFile(AllGameData allGameData, SaveManager saveManager);
}
