/*
 * Shows a clan's champion models on the class select screen. The display is visible only when it
 * is not a sub-clan display and its clanIndex matches the selected main clan, and then only the
 * child character at the chosen champion index is active.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public class ClassSelectCharacterDisplay : MonoBehaviour
{
    private void Show(int characterIndex)
    {
        base.gameObject.SetActive(true);
        // Character children, including inactive ones, are collected on the first Show. Each one
        // is activated once to start its idle animation before the filtering below.
        if (this.characters == null)
        {
            this.characters = new List<CharacterState>(base.GetComponentsInChildren<CharacterState>(true));
            foreach (CharacterState characterState in this.characters)
            {
                characterState.gameObject.SetActive(true);
                characterState.PlayIdleWithoutSetup();
            }
        }
        for (int i = 0; i < this.characters.Count; i++)
        {
            // An index outside the list leaves every character hidden.
            this.characters[i].gameObject.SetActive(i == characterIndex);
        }
    }

    private void Hide()
    {
        base.gameObject.SetActive(false);
    }

    public void RefreshForClasses(int mainClanIndex, int mainChampionIndex)
    {
        // A sub-clan display always hides, whatever indices are passed.
        if (mainClanIndex == this.clanIndex && !this.isSubClan)
        {
            this.Show(mainChampionIndex);
            return;
        }
        this.Hide();
    }

    
    [SerializeField]
    [Range(0f, 12f)]
    private int clanIndex;

    [SerializeField]
    private bool isSubClan;

    
    private List<CharacterState> characters;
}
