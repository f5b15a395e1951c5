using System;

/// <summary>
/// How the editor inspector shows one parameter field of an effect: its label, tooltip, the enum
/// its int value stands for, and whether it is shown only while it has a value.
/// </summary>
public sealed class PropDescription
{
    public readonly string name;
    public readonly string description;
    public readonly Type enumType;
    public readonly bool onlyShowIfNotNull;

    public PropDescription(string name, string description = "", Type enumType = null, bool onlyShowIfNotNull = true)
    {
        this.name = name;
        this.description = description;
        this.enumType = enumType;
        this.onlyShowIfNotNull = onlyShowIfNotNull;
    }
}
