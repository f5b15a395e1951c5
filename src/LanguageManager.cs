using I2.Loc;
using LansaLix;
using System.Collections.Generic;
using UnityEngine;

// This class manages language settings and localization.
public class LanguageManager : MonoBehaviour, IProvider, IClient
{
    // Inner struct to store language name, language code, and the key for library lookup.
    public struct LanguageName
    {
        public readonly string language;
        public readonly string languageCode;
        public readonly string languageNameKey;

        // Constructor to initialize the struct.
        public LanguageName(string language, string languageCode)
        {
            this.language = language;
            this.languageCode = languageCode;
            this.languageNameKey = LocalizationUtil.GetLanguageNameKey(languageCode);
        }
    }

    // List to store supported languages, initialized with a capacity of 10.
    public List<LanguageName> SupportedLanguages { get; } = new List<LanguageName>(10);

    // The code of the system's current language
    private string _systemLanguageCode = string.Empty;

    /// <summary>
    /// Assigned in the inspector; the parameter handler is built from it when the component is
    /// enabled.
    /// </summary>
    [SerializeField]
    private ReplacementStringsData _replacementStringsData;

    // Replacement strings
    private LocalizationGlobalParameterHandler _paramHandler;

    private PreferencesManager _preferencesManager;

    // Called when script is loaded for initialization.
    private void Start()
    {
        // The language list is filled before this registers as a provider, so anything mapping it
        // later sees a populated list.
        this.Init();
        DepInjector.AddProvider(this);
    }

    // Called when the object is destroyed to handle cleanup.
    private void OnDestroy()
    {
        // The preferences manager may never have been mapped, hence the null check before
        // unsubscribing.
        _preferencesManager?.languageChanged.RemoveListener(HandleLanguageChanged);
        // Balances the provider registration made in Start.
        DepInjector.Remove<LanguageManager>(this);
    }

    private void OnEnable()
    {
        // OnEnable can run again after OnDisable, so the handler is created once and only
        // re-registered afterwards.
        if (_paramHandler == null)
        {
            _paramHandler = new LocalizationGlobalParameterHandler(_replacementStringsData, useDict: true);
        }
        _paramHandler.Register();
    }

    // Called when the object is disabled
    private void OnDisable()
    {
        if (_paramHandler != null)
        {
            _paramHandler.UnRegister();
        }
    }

    // Called when new providers are available to check if it's the PreferencesManager; Connect the event of language changed in the PreferencesManager
    public void NewProviderAvailable(IProvider newProvider)
    {
        if (DepInjector.MapProvider(newProvider, ref _preferencesManager))
        {
            // Applies the stored language straight away, since the change event only covers later
            // changes.
            _preferencesManager.languageChanged.AddListener(HandleLanguageChanged);
            HandleLanguageChanged(_preferencesManager.Language);
        }
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
    }

    // Event method called when a provider is removed
    public void ProviderRemoved(IProvider removeProvider)
    {
        // Clears the reference if the removed provider is the one held here.
        DepInjector.UnmapProvider(removeProvider, ref _preferencesManager);
    }

    // Method to initialize and create the language list.
    private void Init()
    {
        // Clearing first keeps a repeated call from duplicating entries.
        SupportedLanguages.Clear();
        foreach (var language in LocalizationUtil.GetMainLanguageSource().mLanguages)
        {
            // Disabled languages in the source are never offered.
            if (language.IsEnabled())
            {
                SupportedLanguages.Add(new LanguageName(language.Name, language.Code));
            }
        }
        // Reset first so that an unsupported device language leaves the code empty rather than
        // stale.
        _systemLanguageCode = string.Empty;
        var supportedLanguage = LocalizationManager.GetSupportedLanguage(LocalizationManager.GetCurrentDeviceLanguage(false), true);
        if (!string.IsNullOrEmpty(supportedLanguage))
        {
            _systemLanguageCode = LocalizationManager.GetLanguageCode(supportedLanguage);
        }
    }

    // Handle when a new language is set on UI triggered by the event
    public void HandleLanguageChanged(string languageCodeNew)
    {
        // Codes missing from the supported list are ignored, and setting the current language
        // again does not re-dispatch the change signal.
        if (IsValidLanguage(languageCodeNew) && LocalizationManager.CurrentLanguageCode != languageCodeNew)
        {
            LocalizationManager.CurrentLanguageCode = languageCodeNew;

            CoreSignals.LanguageChanged.Dispatch();
        }
    }

    // To validate if the selected language is in the language data list.
    private bool IsValidLanguage(string languageCode)
    {
        int index = SupportedLanguages.FindIndex(lang => lang.languageCode == languageCode);
        return index >= 0;
    }
}
