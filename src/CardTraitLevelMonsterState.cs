/// <summary>
/// Has no parameters or hooks of its own. It hides inspector fields and supplies localized card
/// text.
/// </summary>
public class CardTraitLevelMonsterState : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitLevelMonsterState_CardText");
	}
}
