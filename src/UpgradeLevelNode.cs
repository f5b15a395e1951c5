/*
 * One node of an upgrade tree's level row, which shows the level's label sprite, a connector to
 * the previous node and a highlight when selected. Disabling a node stops it being clicked, hides
 * its label and switches its colour swappers to their alternative colours; activating the node's
 * button counts as a trigger.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public class UpgradeLevelNode : MonoBehaviour, IDataView<bool>
{
    [SerializeField] GameUISelectableButton button;

    [SerializeField] SpriteSwapper labelSpriteSwapper;

    [SerializeField] SpriteSwapper labelSelectedSpriteSwapper;

    [SerializeField] GameObject connector;

    [SerializeField] List<ColorSwapper> disabledColorSwappers;

    [SerializeField] Image indicator;

    [SerializeField] Image bgIndicator;

    public GameUISelectableButton Button => button;

    public void Set(bool isEnabled, int index)
    {
        gameObject.SetActive(true);
        labelSpriteSwapper.SetSprite(index);
        labelSelectedSpriteSwapper.SetSprite(index);
        // The first node (index 0) has no earlier node, so it shows no connector.
        connector.SetActive(index > 0);
        SetEnabled(isEnabled);
    }

    public void SetSelected(bool selected)
    {
        indicator.enabled = selected;
        bgIndicator.enabled = selected;
        labelSelectedSpriteSwapper.gameObject.SetActive(selected);
    }

    public void SetEnabled(bool enabled)
    {
        button.interactable = enabled;
        labelSpriteSwapper.gameObject.SetActive(enabled);
        // Disabled nodes use the alternative colours; the 0.0f is passed as the swap duration
        // argument.
        foreach (var colorSwapper in disabledColorSwappers)
            colorSwapper.SetAlternativeColor(!enabled, 0.0f);
    }

    public void Clear()
    {
        gameObject.SetActive(false);
    }

    public bool WasTriggered(IGameUIComponent triggeredUI)
    {
        // A trigger counts only when the UI that fired it is this node's button and the button can
        // currently be activated.
        return button.CanBeActivated() && triggeredUI != null && triggeredUI.IsGameUIComponent(button);
    }
}
