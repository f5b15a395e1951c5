/// <summary>
/// Room modifier that reads an integer parameter and reports it as the status effect modifier for
/// "valor", and zero for every other status id.
/// </summary>
public sealed class RoomStateValorModifier : RoomStateModifierBase, IRoomStateStatusEffectModifier, IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
	private int modifiedValor;

	public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
	{
		base.Initialize(roomModifierData, saveManager);
		modifiedValor = roomModifierData.GetParamInt();
	}

	public int GetModifiedValor()
	{
		return modifiedValor;
	}

	public int GetStatusEffectModifier(string id)
	{
		if (id == "valor")
		{
			return modifiedValor;
		}
		return 0;
	}
}
