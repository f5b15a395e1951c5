using System.Collections.Generic;

/// <summary>
/// The inspector descriptions of an effect's parameter fields, by field name. Fields with no entry
/// are not shown.
/// </summary>
public sealed class PropDescriptions : Dictionary<string, PropDescription>
{
    /// <summary>
    /// A new, empty set: the effect shows none of its parameter fields.
    /// </summary>
    public static PropDescriptions DisplayNone => new PropDescriptions();

    /// <summary>
    /// Adds every entry of other, replacing entries of the same field, and returns this set.
    /// </summary>
    public PropDescriptions Add(PropDescriptions other)
    {
        foreach (KeyValuePair<string, PropDescription> entry in other)
        {
            this[entry.Key] = entry.Value;
        }
        return this;
    }
}
