/// <summary>
/// Type that builds its own property descriptions for the editor inspector.
/// </summary>
public interface IOverridesEditorInspectorDescriptions
{
	PropDescriptions CreateEditorInspectorDescriptions();
}
