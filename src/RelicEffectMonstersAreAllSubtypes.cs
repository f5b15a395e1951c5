public sealed class RelicEffectMonstersAreAllSubtypes : RelicEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public bool IsValidSubtype(SubtypeData subtypeData)
    {
        //Hack to exclude the horde subtype from monsters being all types.  Just would like a generic way to exlude a subtype.
        if (subtypeData.Key == "SubtypesData_Horde")
        {
            return false;
        }

        return true;
    }
}
