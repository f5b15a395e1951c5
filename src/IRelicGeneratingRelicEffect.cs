/// <summary>
/// Relic effect that gives relic data to show in its tooltip.
/// </summary>
public interface IRelicGeneratingRelicEffect
{
	RelicData GetGeneratedRelicDataForTooltip();
}
