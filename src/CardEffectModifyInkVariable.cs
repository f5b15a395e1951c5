/*
 * Adds the integer parameter to a named story variable in the save manager's story writer, then
 * saves the story at once. It reads the current value, writes back the sum and saves, and is not
 * applied in preview mode.
 */
using System.Collections;
using LansaLix.Loading;

[SearchWindowPath("Misc")]
public class CardEffectModifyInkVariable : CardEffectBase
{
    public override bool CanApplyInPreviewMode => false;
    
    public override PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions
    {
        {CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStr), new PropDescription("Variable Name")},
        {CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Increase Value Amount")},
    };

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var variableName = cardEffectState.GetParamStr();
        var valueToAdd = cardEffectState.GetParamInt();

        var saveManager = coreGameManagers.GetSaveManager();
        // Read as an int, so the named variable is treated as an integer: a value of 3 with a
        // parameter of 2 becomes 5.
        var currentValue = saveManager.StoryManager.InkWriter.GetVariable<int>(variableName);

        saveManager.StoryManager.InkWriter.SetVariable(variableName, currentValue + valueToAdd);
        saveManager.StoryManager.InkWriter.SaveCurrentStory();

        yield return null;
    }
}
