using System;

namespace I2.Loc
{
    /// <summary>
    /// One term of a LanguageSourceTranslationsData: its key and one translation a language.
    /// </summary>
    [Serializable]
    public sealed class TermTranslationsData
    {
        public string key;
        public string[] translations;

        public TermTranslationsData(string key, int numLanguages)
        {
            this.key = key;
            this.translations = new string[numLanguages];
        }
    }
}
