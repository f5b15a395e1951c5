/*
 * Holds a serialized unlock rule made of a localized description key, a tracked save value that
 * drives the unlock, and an integer threshold. It also acts as its own localization parameter
 * source, so the description text can show that integer through the [paramInt] placeholder.
 */
using System;
using LansaLix;
using UnityEngine;

[Serializable]
public sealed class UnlockCriteria : ILocalizationParameterContext
{
    [SerializeField]
    [LocalizedTextKey(false, true)]
    [Tooltip("Use [paramInt] to reference the number that the unlock uses.")]
    private string descriptionKey = string.Empty;
    [SerializeField]
    private MetagameSaveData.TrackedValue unlockCondition;
    [SerializeField]
    private int paramInt;
    public string GetDescriptionKey()
    {
        return descriptionKey;
    }
    public MetagameSaveData.TrackedValue GetUnlockCondition()
    {
        return unlockCondition;
    }
    public int GetParamInt()
    {
        return paramInt;
    }
    public int TierLevel { get; set; }

    /// <summary>
    /// Only the name "paramInt", in any letter case, yields a token; any other name returns null,
    /// meaning this context does not supply it.
    /// </summary>
    public TranslationToken ParseLocalizationParameter(string param)
    {
        if (!param.Equals("paramInt", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return new TranslationToken(TranslationToken.Type.Integer);
    }

    public string GetLocalizationParameterValue(TranslationToken token)
    {
        if (token.type != TranslationToken.Type.Integer)
        {
            return null;
        }
        return paramInt.ToString();
    }
    /// <summary>
    /// Supplies paramInt as the plural amount so the text can choose its singular or plural form,
    /// for example 1 versus 5.
    /// </summary>
    public int? GetLocalizationParameterPluralAmount(TranslationToken token)
    {
        if (token.type != TranslationToken.Type.Integer)
        {
            return null;
        }
        return paramInt;
    }
}
