/*
 * Adds one status effect to a newly added character once it passes a series of filters configured
 * in the relic data. OnCharacterAdded checks these in order: the character filter list, whether
 * the character came from a card, team, immunity, purification, untouchable, the graft
 * requirement, excluded subtypes and room. Only then does it pick one configured status at random
 * from the battle stream and size its stacks. The required subtype is tested last. A passing
 * character gets the status between pre-fire and post-fire timing yields, then
 * OnStatusEffectAddedOnSpawn runs and the relic is notified, so subclasses can act after a
 * successful add.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LansaLix;
using LansaLix.Logging;

public class RelicEffectAddStatusEffectOnSpawn : RelicEffectBase, IStatusEffectRelicEffect
{
    /// <summary>
    /// One entry is chosen at random per spawn; the list must not be empty or the effect logs an
    /// error and does nothing.
    /// </summary>
    protected StatusEffectStackData[] statusEffects = Array.Empty<StatusEffectStackData>();
    protected SubtypeData characterSubtype = SubtypeData.None;
    protected SubtypeData[] excludeCharacterSubtypes = Array.Empty<SubtypeData>();
    protected Team.Type targetTeam;
    protected bool restrictToRoom;
    protected int restrictedRoomIndex;
    /// <summary>
    /// When above 0, stacks come from max HP instead of the entry's count.
    /// </summary>
    protected int hpPercentAsStacks;
    protected bool allowFromCard;
    protected bool onlyAllowedFromCard;
    protected bool requireGraft;

    /// <summary>
    /// An empty list means no character filter.
    /// </summary>
    private List<CharacterData> characterFilter = new List<CharacterData>();

    public override bool CanShowNotifications => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        var propDescriptions = new PropDescriptions();
        propDescriptions[RelicEffectFieldNames.ParamSourceTeam.GetFieldName()] = new PropDescription("Target Team");
        propDescriptions[RelicEffectFieldNames.ParamInt.GetFieldName()] = new PropDescription("Restrict to Room Index");
        propDescriptions[RelicEffectFieldNames.ParamInt2.GetFieldName()] = new PropDescription("Max HP % as Stacks", "Percentage of max health used as the number of stacks to add of the given status effect (overrides the Count on the status effect).\n\nFor example, if this is set to 50, an enemy with max health of 120 will have 60 stacks of the status effect added.");
        propDescriptions[RelicEffectFieldNames.ParamBool.GetFieldName()] = new PropDescription("Restrict to Room?");
        propDescriptions[RelicEffectFieldNames.ParamString.GetFieldName()] = new PropDescription("NoCard / OnlyFromCard", "NoCard = The status effect is only added to characters that aren't summoned from a card. OnlyFromCard = The status effect is only added to characters that are summoned from a card.");
        propDescriptions[RelicEffectFieldNames.ParamCharacterSubtype.GetFieldName()] = new PropDescription("Required Subtype");
        propDescriptions[RelicEffectFieldNames.ParamExcludeCharacterSubtypes.GetFieldName()] = new PropDescription("Excluded Subtypes");
        propDescriptions[RelicEffectFieldNames.ParamStatusEffects.GetFieldName()] = new PropDescription("Status Effects");
        propDescriptions[RelicEffectFieldNames.ParamBool2.GetFieldName()] = new PropDescription("Require Graft");
        propDescriptions[RelicEffectFieldNames.ParamCharacters.GetFieldName()] = new PropDescription("Character Filter");

        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        targetTeam = relicEffectData.GetParamSourceTeam();
        statusEffects = relicEffectData.GetParamStatusEffects();
        characterSubtype = relicEffectData.GetParamCharacterSubtype();
        excludeCharacterSubtypes = relicEffectData.GetParamExcludeCharacterSubtypes();
        restrictToRoom = relicEffectData.GetParamBool();
        restrictedRoomIndex = relicEffectData.GetParamInt();
        hpPercentAsStacks = relicEffectData.GetParamInt2();
        // Both flags come from one string: "NoCard" blocks card spawns, "OnlyFromCard" blocks
        // non-card spawns, and any other value allows both.
        allowFromCard = relicEffectData.GetParamString() != "NoCard";
        onlyAllowedFromCard = relicEffectData.GetParamString() == "OnlyFromCard";
        requireGraft = relicEffectData.GetParamBool2();
        characterFilter = relicEffectData.GetParamCharacters();
    }

    /// <summary>
    /// Accepts anything when the filter is empty, including null data; otherwise the character data
    /// must be non-null and share an ID with a non-null filter entry.
    /// </summary>
    public bool CharacterIsValid(CharacterData characterData)
    {
        if (characterFilter.Count == 0)
            return true;

        if (characterData != null)
        {
            foreach (CharacterData character in characterFilter)
            {
                if (character == null)
                    continue;

                if (character.GetID() == characterData.GetID())
                    return true;
            }
        }

        return false;
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        if (!CharacterIsValid(character.GetSourceCharacterData()))
            yield break;

        // A pyre required subtype lets immune characters through and later overrides immunity on
        // the add.
        bool charSubTypeIsPyre = characterSubtype.IsPyre;

        // Counts as from a card only when the card's spawn data is the character's own source
        // data; the cardless status cancels that.
        bool charFromCard = fromCard != null && fromCard.GetSpawnCharacterData() == character.GetSourceCharacterData();
        if (character.HasStatusEffect("cardless"))
        {
            charFromCard = false;
        }


        if (charFromCard && allowFromCard == false)
            yield break;

        if (charFromCard == false && onlyAllowedFromCard)
            yield break;

        if (!targetTeam.HasFlag(character.GetTeamType()) || (charSubTypeIsPyre == false && character.HasStatusEffect("immune")) || character.IsPurified())
            yield break;

        if (character.HasStatusEffect("untouchable"))
            yield break;

        if (requireGraft)
        {
            var charCharData = character.GetSourceCharacterData();

            // The graft check passes if the source character data has grafted equipment and the
            // card is missing or not purified, or if the card's modifiers carry grafted equipment.
            bool hasGraftFromCard = (fromCard == null || fromCard.IsPurified == false)
                && charCharData != null && charCharData.GetGraftedEquipment() != null;

            bool cardHasGraft = fromCard != null && fromCard.GetCardStateModifiers().GraftedEquipmentCardState != null;

            if (hasGraftFromCard == false && cardHasGraft == false)
                yield break;
        }

        foreach (var excludeSubtype in excludeCharacterSubtypes)
        {
            if (character.GetHasSubtype(excludeSubtype))
                yield break;
        }
        
        if (restrictToRoom && restrictedRoomIndex != character.GetCurrentRoom(false).GetRoomIndex())
            yield break;

        if (statusEffects.Length == 0)
        {
            Log.Error(LogGroups.Gameplay, $"Cannot run {nameof(RelicEffectAddStatusEffectOnSpawn)} to {character} because no status effect is set in data.");
            yield break;
        }

        int statusIndex = RandomManager.Range(0, statusEffects.Length, RngId.Battle);

        int stackCount = 1;
        // Without a percentage, a count of 0 or less becomes 1. With one, stacks are the floor of
        // max HP times percent / 100: 50 on 120 HP gives 60, 50 on 7 HP gives 3, and 5 on 10 HP
        // gives 0.
        if (hpPercentAsStacks <= 0)
        {
            stackCount = statusEffects[statusIndex].count > 0 ? statusEffects[statusIndex].count : 1;
        }
        else
        {
            stackCount = Mathf.FloorToInt(character.GetMaxHP() * (hpPercentAsStacks / 100f));
        }

        SaveManager saveManager = coreGameManagers.GetSaveManager();

        // The random draw above runs before this check, so the battle stream advances even when
        // the subtype check fails.
        if (character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, characterSubtype))
        {
            yield return TimingYieldIfNonCovenant(TimingContext.PreFire, saveManager);
            // The pooled params object stays in scope until after the post-fire yield.
            using (var addStatusEffectParamsScope = GenericPools.Get<CharacterState.AddStatusEffectParams>(out var addStatusEffectParams))
            {
                // The spawn effect flag is set only when a character filter is configured.
                bool spawnEffect = characterFilter.Count > 0;

                addStatusEffectParams.overrideImmunity = charSubTypeIsPyre;
                addStatusEffectParams.sourceRelicState = _srcRelicState;
                addStatusEffectParams.spawnEffect = spawnEffect;

                character.AddStatusEffect(statusEffects[statusIndex].statusId, stackCount, addStatusEffectParams);
                OnStatusEffectAddedOnSpawn();

                NotifyRelicTriggered(coreGameManagers.GetRelicManager(), character);

                yield return TimingYieldIfNonCovenant(TimingContext.PostFire, saveManager);
            }
        }
    }

    /// <summary>
    /// Runs once the status has been added, after every filter passed.
    /// </summary>
    protected virtual void OnStatusEffectAddedOnSpawn()
    {
    }

    /// <summary>
    /// True only when the required subtype is pyre and the target team is exactly Monsters, not a
    /// combined flag.
    /// </summary>
    public bool ImpactsPyre()
    {
        return characterSubtype.IsPyre && targetTeam == Team.Type.Monsters;
    }

    public StatusEffectStackData[] GetStatusEffects()
    {
        return statusEffects;
    }
}
