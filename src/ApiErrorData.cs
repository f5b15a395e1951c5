/// <summary>
/// Exposes a serialized error key and message through read-only getters.
/// </summary>
public class ApiErrorData
{
    [UnityEngine.SerializeField] private string key;
    [UnityEngine.SerializeField] private string message;
    public string GetKey() => key;
    public string GetMessage() => message;
}
