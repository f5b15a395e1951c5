using LansaLix;

public sealed class ChecklistChangeData
{
    public ChecklistFeature feature;

    public string mainClassId = string.Empty;
    public string subClassId = string.Empty;

    public int oldValue;
    public int newValue;

    // if the value is 0, shows as general. In checklists for each level, level indicates the level of the checklist that we're seeing this stat.
    public int level;

    // tfb victory
    public bool isTfbVictory;

    // indicates which dlc this achievment is added
    public DLC dlc;

    public override string ToString()
    {
        return $"{feature} ({mainClassId}): {oldValue} -> {newValue}";
    }
}
