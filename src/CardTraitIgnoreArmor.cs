/// <summary>
/// Carries no parameters or hooks of its own. It only hides inspector fields and supplies localized
/// card text.
/// </summary>
public sealed class CardTraitIgnoreArmor : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitIgnoreArmor_CardText");
	}
}
