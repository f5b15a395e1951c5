/*
 * IsLocTurnedOn reports true only when the source holds at least one term, and GetInkKey maps
 * English text to its key, or returns null when absent.
 */
using System.Collections.Generic;

public partial class InkLocalizationHelper
{
    private Dictionary<string, string> _englishToKeyDict = new Dictionary<string, string>();

    public bool IsLocTurnedOn()
    {
        return _source.mTerms.Count > 0;
    }

    public string GetInkKey( string englishText )
    {
        string str;
        if (!_englishToKeyDict.TryGetValue(englishText, out str))
        {
            return null;
        }

        return str;
    }
}
