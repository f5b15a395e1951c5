/// <summary>
/// Save data kinds with implicit values: None 0, SaveData 1, RunAggregateData 2.
/// </summary>
public enum SaveDataType
{
    None,
    SaveData,
    RunAggregateData
}
