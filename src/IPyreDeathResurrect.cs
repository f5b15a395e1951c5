/// <summary>
/// Resurrection rule: health percentage, allowed check, and recording resurrection in save manager.
/// </summary>
public interface IPyreDeathResurrect
{
	float HealthResurrectionPercentage { get; }

	bool IsResurrectionAllowed(SaveManager saveManager);

	void MarkResurrected(SaveManager saveManager);
}
