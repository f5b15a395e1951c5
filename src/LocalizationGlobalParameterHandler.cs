/*
 * Supplies I2 Localization with global parameter values: each parameter is resolved first by the
 * caller's context, then by a keyword from the ReplacementStringsData asset, then as a
 * "Controls.<name>" controller button. Register adds the instance to
 * LocalizationManager.ParamManagers and relocalizes everything, and UnRegister removes it, which
 * LanguageManager pairs in OnEnable and OnDisable. With useDict the keywords are copied into a
 * dictionary once at construction, so later asset changes are not seen; without it every lookup
 * scans the asset's list.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

using I2.Loc;

public class LocalizationGlobalParameterHandler : ILocalizationParamsManager
{
    private ReplacementStringsData _replacementStringsData;
    /// <summary>
    /// Keyed by replacement keyword; filled only when _useDict is true.
    /// </summary>
    private Dictionary<string, ReplacementStringData> _replacements = new Dictionary<string, ReplacementStringData>();
    private bool _useDict;

    public LocalizationGlobalParameterHandler(ReplacementStringsData replacementStringsData, bool useDict)
    {
        _useDict = useDict;
        // The asset may end up null here; every later read goes through ?. so a missing asset
        // simply yields no replacements.
        _replacementStringsData = replacementStringsData.OrNull();
        InitDict();
    }

    public static void Init()
    {
        // Do nothing; this just ensures that this class has gotten loaded at the right time
    }

    private void InitDict()
    {
        var replacements = _replacementStringsData?.GetReplacementStrings();
        if (replacements != null && _useDict)
        {
            foreach (var replacement in replacements)
            {
                // On a duplicate keyword the first entry is kept and each later one is only
                // logged.
                if (!_replacements.ContainsKey(replacement.Keyword))
                {
                    _replacements.Add(replacement.Keyword, replacement);
                }
                else
                {
                    Log.Warning(LogGroups.Localization, $"Duplicate keyword in {_replacementStringsData.name}: {replacement.Keyword}");
                }
            }
        }
    }

    public void Register()
    {
        // The Contains check makes Register idempotent, so a repeated OnEnable neither adds the
        // handler twice nor relocalizes again.
        if (!LocalizationManager.ParamManagers.Contains(this))
        {
            LocalizationManager.ParamManagers.Add(this);
            // Re-runs localization so text already on screen picks up this handler's parameters.
            LocalizationManager.LocalizeAll(true);
        }
    }

    public void UnRegister()
    {
        // Removing does not relocalize, so text already shown keeps the values it resolved with.
        LocalizationManager.ParamManagers.Remove(this);
    }

    // ILocalizationParamsManager methods
    public TranslationToken ParseParam(string param, ILocalizationParameterContext context)
    {
        // external context (e.g. custom context for unique GUI)
        var tokenContext = context?.ParseLocalizationParameter(param);
        // The context is asked first, so a screen-specific context can override a global keyword
        // of the same name.
        if (tokenContext != null)
        {
            return tokenContext;
        }
        
        // Replacement strings
        var rs = LookupReplacement(param);
        if (rs != null)
        {
            // The token stores the replacement's text key rather than its text, so the text is
            // translated when the value is requested.
            return new TranslationTokenReplacementString(rs.ReplacementTextKey);
        }

        // Controller buttons
        if (TryParseControllerButton(param, out var control))
        {
            return new TranslationTokenControllerButton(control);
        }

        // Null means no source recognised the parameter.
        return null;
    }

    public string GetParameterValue(TranslationToken token, ILocalizationParameterContext context)
    {
        // Replacement strings and controller buttons
        if (token.type == TranslationToken.Type.ReplacementString)
        {
            // The replacement key is localized with the same context the parameter was requested
            // with.
            var key = ((TranslationTokenReplacementString)token).key;
            return key.Localize(context);
        }
        else if (token.type == TranslationToken.Type.ControllerButton)
        {
            var control = ((TranslationTokenControllerButton)token).control;
            InputManager.Inst.GetSpriteAndLabelForMapping(control, out var sprite, out var spriteAssetKey, out var label);
            if (!string.IsNullOrEmpty(spriteAssetKey))
            {
                // A sprite is preferred over a label; spriteAssetKey "btn_a" gives the rich-text
                // tag <sprite name="btn_a">.
                return $"<sprite name=\"{spriteAssetKey}\">";
            }
            if (!string.IsNullOrEmpty(label))
            {
                return label;
            }
            // If no icon or text was found, return an empty string.
            return string.Empty;
        }

        // Every other token type is left to the context, and without a context the value is null.
        return context?.GetLocalizationParameterValue(token);
    }

    public int? GetParameterPluralAmount(TranslationToken token, ILocalizationParameterContext context)
    {
        // Plural amounts come only from the context; global replacements and buttons never supply
        // one.
        return context?.GetLocalizationParameterPluralAmount(token);
    }

    public ReplacementStringData LookupReplacement(string param)
    {
        ReplacementStringData rs;

        if (_useDict)
        {
            // On a miss TryGetValue leaves rs null, so null means the keyword is unknown.
            _replacements.TryGetValue(param, out rs);
            return rs;
        }
        else
        {
            // A linear scan where the first match wins, which matches the dictionary's first-wins
            // handling of duplicates.
            var replacements = _replacementStringsData?.GetReplacementStrings();
            if (replacements != null)
            {
                foreach (var replacement in replacements)
                {
                    if (replacement.Keyword == param)
                    {
                        return replacement;
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Finds the ReplacementStringData corresponding to the specified text key.
    /// </summary>
    public ReplacementStringData LookupReplacementByTextKey(string textKey)
    {
        // Always scans the asset even when the dictionary is in use; returns the first match, or
        // null when there is no asset or no match.
        var replacements = _replacementStringsData?.GetReplacementStrings();
        if (replacements != null)
        {
            foreach (var replacement in replacements)
            {
                if (replacement.ReplacementTextKey == textKey)
                {
                    return replacement;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Gets the full set of ReplacementStringData. This is generally useful only for tooling.
    /// </summary>
    public IEnumerable<ReplacementStringData> GetReplacementStrings()
    {
        // Null when there is no asset.
        return _replacementStringsData?.GetReplacementStrings();
    }

    private bool TryParseControllerButton(string param, out InputManager.Controls control)
    {
        // The out value must be set before the early return below.
        control = InputManager.Controls.NONE;

        const string prefix = "Controls.";
        // The prefix is matched ignoring case, so "controls. Jump " trims to "Jump", which is then
        // parsed against the enum ignoring case.
        if (!param.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Remove the "Controls." prefix
        var controlSuffix = param.Substring(prefix.Length);

        // Remove any unnecessary whitespace
        controlSuffix = controlSuffix.Trim();

        // Try to parse the enum value
        return Enum.TryParse(controlSuffix, ignoreCase: true, out control);
    }
}
