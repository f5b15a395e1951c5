/// <summary>
/// Property attribute carrying an optional enum name, which the parameterless constructor leaves
/// null.
/// </summary>
public class EnumFlagAttribute : UnityEngine.PropertyAttribute
{
    public string enumName;

    public EnumFlagAttribute()
    {
    }

    public EnumFlagAttribute(string name)
    {
        enumName = name;
    }
}
