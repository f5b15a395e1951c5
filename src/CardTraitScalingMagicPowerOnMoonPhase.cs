/*
 * Multiplies the card's magic power while the current moon phase matches the phases set in
 * ParamInt. The multiplier is a cached field that is refreshed when the card is drawn and when the
 * trait is updated for a player resource. Between those calls it keeps its last value.
 * GetMagicPowerMultiplier rounds the value, while the tooltip shows it unrounded.
 */
using System.Collections;
using UnityEngine;

public sealed class CardTraitScalingMagicPowerOnMoonPhase : CardTraitState, IMoonPhaseCardTrait
{
    /// <summary>
    /// 1 means no boost, and it stays 1 until CurrentScalingFactor first replaces it.
    /// </summary>
    float MagicPowerMultiplier = 1;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Active Moon Phases", "Phases when Magic Power is boosted.", typeof(PlayerManager.MoonPhase)) },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamFloat), new PropDescription("Scaling Multiplier", "Result will be rounded to the nearest Int") },
        }.Add(CreateStatValueDataInspectorDescriptions());
    }

    public override bool DisplayAsStateModifier
    {
        get { return true; }
    }

    public override int GetMagicPowerMultiplier()
    {
        // RoundToInt rounds halves to the even integer, so a ParamFloat of 2.5 yields 2 and 1.5
        // also yields 2.
        return Mathf.RoundToInt(MagicPowerMultiplier);
    }

    public override void OnCardDrawn(CardState thisCard, ICoreGameManagers coreGameManagers)
    {
        MagicPowerMultiplier = CurrentScalingFactor(coreGameManagers);
    }

    public override IEnumerator OnTraitUpdatedForPlayerResource(CardState thisCard, CharacterState thisCharacter, ICoreGameManagers coreGameManagers)
    {
        MagicPowerMultiplier = CurrentScalingFactor(coreGameManagers);
        // Finishes at once; the coroutine only refreshes the cached multiplier.
        yield break;
    }

    public override string GetCardText()
    {
        return LocalizeTraitKey("CardTraitStrongMagicPower_CardText");
    }

    public override string GetCardTooltipTitle()
    {
        return LocalizeTraitKey("CardTraitStrongMagicPower_TooltipTitle");
    }

    public override string GetCardTooltipText()
    {
        return string.Format("CardTraitStrongMagicPower_TooltipText".Localize(), MagicPowerMultiplier);
    }

    public override void CreateAdditionalTooltips(TooltipContainer tooltipContainer)
    {
        var tooltip = tooltipContainer.InstantiateTooltip("CardTraitMagicPower", TooltipDesigner.TooltipDesignType.Keyword);
        string title = LocalizeTraitKey("CardTraitMagicPower_TooltipTitle");
        string body = "CardTraitMagicPower_TooltipText".Localize();
        // The null-conditional call skips setting text when no tooltip was created.
        tooltip?.Set(title, body);
    }

    private float CurrentScalingFactor(ICoreGameManagers coreGameManagers)
    {
        // ParamInt holds the set of active phases, which is matched against the current phase in
        // additive mode for the selected room; a mismatch returns the neutral multiplier 1.
        int activeMoonPhases = GetParamInt();        
        if (coreGameManagers.GetPlayerManager().CurrentMoonPhaseMatches(activeMoonPhases, PlayerManager.MoonPhaseModifierMode.Additive, coreGameManagers.GetRoomManager().GetSelectedRoom(), coreGameManagers))
        {
            return GetParamFloat();
        }
        else
        {
            return 1;
        }
    }
}
