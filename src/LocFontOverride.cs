using I2.Loc;
using UnityEngine;

[System.Serializable]
public sealed class LocFontOverride
{
    [SerializeField]
    private string _languageName; // must match the language name key in LocalizationManagerAssets.asset file

    [SerializeField]
    private Material _fontMaterial;

    public string GetLanguageName()
    {
        // An unset name reads as empty, never null.
        return _languageName ?? string.Empty;
    }

    // If we use LocalizationManager.FindTerm(fontMaterial.name), we would pull 10 results back because we have multiple languages with the same materials named the same (and they aren't localized)
    public string GetFontMaterialTerm()
    {
        return LocalizeTarget_TextMeshPro_UGUI.FindTermForFontMaterial(_languageName, _fontMaterial);
    }
}
