/*
 * Shows the normal game mode's localized title and description. The text is refreshed when Set is
 * called and again whenever the language changes.
 */
using LansaLix;
using TMPro;
using UnityEngine;

public class GameModeDisplay : MonoBehaviour
{
    [SerializeField] private TMP_Text titleLabel;
    [SerializeField] private TMP_Text descriptionLabel;

    [Space]
    [SerializeField, LocalizedTextKeyAttribute] private string normalGameTitleKey;
    [SerializeField, LocalizedTextKeyAttribute] private string normalGameDescriptionKey;

    private string timerScalarKey;
        
    public void Start()
    {
        // The listener stays registered until OnDestroy, so the text follows language switches.
        CoreSignals.LanguageChanged.AddListener(OnLanguageChanged);
    }

    private void OnDestroy()
    {
        CoreSignals.LanguageChanged.RemoveListener(OnLanguageChanged);
    }

    public void Set(string timerScalarKey = null)
    {
        this.timerScalarKey = timerScalarKey;
            
        RefreshText();
    }

    private void OnLanguageChanged()
    {
        RefreshText();
    }

    private void RefreshText()
    {
        // OrNull lets a missing label be skipped instead of failing.
        titleLabel.OrNull()?.SetTextSafe(normalGameTitleKey.Localize());
        descriptionLabel.OrNull()?.SetTextSafe(normalGameDescriptionKey.Localize());
    }
}
