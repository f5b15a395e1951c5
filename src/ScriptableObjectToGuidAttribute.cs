using System;
using UnityEngine;

public class ScriptableObjectToGuidAttribute : PropertyAttribute
{
    string                  _name;
    Type                    _allowedType;
    public string           Name        => _name;
    public Type             AllowedType => _allowedType;

    /// <summary>
    /// A null or empty name means the field keeps its own display name, as HasDisplayNameOverride
    /// reports.
    /// </summary>
    public ScriptableObjectToGuidAttribute(string name, Type type)
    {
        _name = name;
        _allowedType = type;
    }

    public ScriptableObjectToGuidAttribute(Type type)
    {
        _name = string.Empty;
        _allowedType = type;
    }

    // Check if the property has a name to overide the more general field display name
    public bool HasDisplayNameOverride()
    {
        return !string.IsNullOrEmpty(_name);
    }
}
