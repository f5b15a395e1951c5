/*
 * Shows a localized, formatted build number in a label, refreshing it at start and on each
 * language change; in the editor the label is left blank.
 */
using LansaLix;
using TMPro;
using UnityEngine;

public class BuildNumberLabel : MonoBehaviour
{
    [SerializeField]
    private TMP_Text label;

    [SerializeField]
    [LocalizedTextKey]
    private string formatKey;

    private void Awake()
    {
        CoreSignals.LanguageChanged.AddListener(SetText);
    }

    private void OnDestroy()
    {
        CoreSignals.LanguageChanged.RemoveListener(SetText);
    }

    private void Start()
    {
        SetText();
    }

    private void SetText()
    {
        // The localized format string receives the build number as its first argument.
        TextMeshProHelper.SetTextSafe(label, 
            Application.isEditor ? "" : string.Format(formatKey.Localize(), AppManager.BuildNumber));
    }
}
