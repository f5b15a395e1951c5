using System;

/// <summary>
/// Names the relic effect class that a class declares, for the tools that list relic effects.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RelicEffectAttribute : Attribute
{
    public readonly Type relicEffectType;

    public RelicEffectAttribute(Type relicEffectType)
    {
        this.relicEffectType = relicEffectType;
    }
}
