/*
 * A marker that lists player names for a run result, shows victory or defeat art, and adds a label
 * for extra players who are not named.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class RunResultsMarker : MonoBehaviour
{
    [SerializeField] private LayoutGroup labelContainer;
    [SerializeField] private GameObject defeatContainer;
    [SerializeField] private GameObject victoryContainer;

    public void Clear()
    {
        gameObject.SetActive(false);
    }

    public void SetNames(List<string> usernames, int additionalCount, bool isVictory)
    {
        // Hidden when there are no names and no extra count.
        if (usernames.IsNullOrEmpty() && additionalCount <= 0)
        {
            Clear();
        }
        else
        {
            gameObject.SetActive(true);
            defeatContainer.SetActive(!isVictory);
            victoryContainer.SetActive(isVictory);
            
            if(additionalCount > 0)
            {
                var countText = LocalizationUtil.FormatNumber(additionalCount);
                if(usernames == null)
                {
                    usernames = new List<string>();
                }
                // When names are present, the count is wrapped in the localized additional-count
                // format; on its own it is shown as a bare number.
                if(usernames.Count > 0)
                {
                    countText = string.Format("ScreenMap_BattleList_AdditionalCount".Localize(), countText);
                }
                // The label is appended to the list passed in, so the caller's list gains this
                // entry.
                usernames.Add(countText);
            }

            // Builds one label per string.
            labelContainer.PopulateViewList<string, SettableLabel>(usernames, true);
        }
    }
}
