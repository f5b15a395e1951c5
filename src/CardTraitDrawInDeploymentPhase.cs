/*
 * Sets DrawOnDeploymentPhase to true so the card is flagged for drawing in the deployment phase.
 * There are no inspector parameters, and it supplies localized card text.
 */
using LansaLix;

public class CardTraitDrawInDeploymentPhase : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public override bool DrawOnDeploymentPhase => true;

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitDrawInDeploymentPhase_CardText");
	}
}
