/*
 * Shows a champion choice icon and, on hover, a tooltip previewing that champion's cards: for a
 * main class the champion card plus the starter card, otherwise only the starter card. Initialize
 * must run before hovering shows anything, because it sets the save manager and the RectTransform
 * the preview anchors to. SetIndex and SetClass choose which champion is previewed.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public class ChampionChoiceDisplay : MonoBehaviour, IGameUISubComponent
{
    [SerializeField] private SpriteSwapper icon;
    [SerializeField] private CardsPreviewTooltip cardsPreviewTooltip;
    [SerializeField] private bool isMainClass;

    /// <summary>
    /// Reused between hovers; ShowCards clears it before refilling.
    /// </summary>
    private List<CardData> cards = new List<CardData>();

    private SaveManager saveManager = null;
    private RectTransform rectTransform = null;
    
    private int currentIndex;
    
    private ClassData classData;
    
    public void Initialize(SaveManager saveManager, int index)
    {
        this.saveManager = saveManager;
        rectTransform = GetComponent<RectTransform>();
        SetIndex(index);
    }
    
    public void SetIndex(int index)
    {
        currentIndex = index;
        // The sprite index is the champion index itself.
        icon.SetSprite(index);
    }

    public void SetClass(ClassData classData)
    {
        this.classData = classData;
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // Only input aimed at this display is handled; pointer enter and exit are consumed even
        // when no cards are shown.
        if (triggeredUI != null && triggeredUI.GetUISubComponent<ChampionChoiceDisplay>() == this)
        {
            switch (triggeredMappingID)
            {
                case InputManager.Controls.PointerEnter:
                    if (saveManager != null)
                        ShowCards();
                    return true;
                case InputManager.Controls.PointerExit:
                    cardsPreviewTooltip.OrNull<CardsPreviewTooltip>()?.Hide();
                    return true;
            }
        }

        return false;
    }
    
    private void ShowCards()
    {
        cards.Clear();
        
        // With no class set, or no champion at this index, nothing is previewed.
        ChampionData championData = classData?.GetChampionData(currentIndex);
        
        if (championData != null && cardsPreviewTooltip != null)
        {
            if (isMainClass)
                cards.Add(championData.championCardData);
            
            cards.Add(championData.starterCardData);
            
            cardsPreviewTooltip.Show(cards, saveManager, rectTransform);             
        }
    }
}
