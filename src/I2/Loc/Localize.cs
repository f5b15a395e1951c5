// Stand-in for the I2 Localization plug-in (namespace I2.Loc), kept with the game's code beside the LocalizationManager it calls: the component that shows its term's translation on the TextMeshPro label beside it, and the label target's font-material lookup.
using TMPro;
using UnityEngine;

namespace I2.Loc
{
    public class Localize : MonoBehaviour
    {
        [SerializeField]
        string mTerm = string.Empty;

        string overrideLanguage;

        void OnEnable()
        {
            OnLocalize();
        }

        public void SetTerm(string primary)
        {
            mTerm = primary ?? string.Empty;
            OnLocalize(true);
        }

        /// <summary>Shows the term in this language rather than the current one (null or empty: the current one again).</summary>
        public void SetOverrideLanguage(string language)
        {
            overrideLanguage = language;
            OnLocalize(true);
        }

        /// <summary>
        /// Brings the label's font and layout in line with the language; the stand-in draws no text, so there is
        /// nothing to change on the label beyond its text, which stays as it is.
        /// </summary>
        public void UpdateFontAndLayout()
        {
        }

        /// <summary>Puts the label back on the language's own font; as above, the stand-in has no font to change.</summary>
        public void ResetFont()
        {
        }

        /// <summary>Puts the term's translation on the label; a component with no term leaves the label alone.</summary>
        public void OnLocalize(bool Force = false)
        {
            if (string.IsNullOrEmpty(mTerm))
                return;
            TMP_Text label = GetComponent<TMP_Text>();
            if (label == null)
                return;
            label.text = LocalizationManager.GetTranslation(mTerm, ForceLanguage: string.IsNullOrEmpty(overrideLanguage) ? null : overrideLanguage);
        }
    }

    public class LocalizeTarget_TextMeshPro_UGUI
    {
        /// <summary>
        /// The term whose translation in the given language names this material, so that the one of the several
        /// languages that share a material name is found; null when there is none.
        /// </summary>
        public static string FindTermForFontMaterial(string languageName, Material material)
        {
            if (material == null || string.IsNullOrEmpty(languageName))
                return null;
            LocalizationManager.InitializeIfNeeded();
            foreach (LanguageSourceData source in LocalizationManager.Sources)
            {
                int index = source.GetLanguageIndex(languageName, true, false);
                if (index < 0)
                    continue;
                foreach (TermData term in source.mTerms)
                {
                    if (term != null && index < term.Languages.Length && term.Languages[index] == material.name)
                        return term.Term;
                }
            }
            return null;
        }
    }
}
