/*
 * Shows a character's maximum attack or maximum health while this stat element is hovered, passing
 * the hover state to the owning character's UI found in the parent hierarchy.
 */
using LansaLix;
using UnityEngine;

public class CharacterStatUISelectable : GameUISelectable
{
    private enum Stat
    {
        Attack,
        Health
    }

    [SerializeField]
    private Stat stat;
    private CharacterState characterState;
    private bool hovered;

    public void SetHovered(bool setHovered)
    {
        if (setHovered != hovered)
        {
            hovered = setHovered;
            characterState = characterState ?? GetComponentInParent<CharacterState>();
            // Dead characters and the pyre heart are skipped, but the hover flag still updates, so
            // the next call compares against it.
            if (characterState != null && characterState.IsAlive && !characterState.IsPyreHeart())
            {
                switch(stat)
                {
                    case Stat.Attack:
                        characterState.GetCharacterUI().SetShowMaxAttack(characterState, hovered);
                        return;
                    case Stat.Health:
                        characterState.GetCharacterUI().GetHealthBarUI().SetShowMaxHp(hovered);
                        return;
                }
            }
        }
    }
}
