/*
 * Adds one status effect to a newly added character after filtering on card origin, team,
 * immunity, purification, excluded subtypes and room. Its stacks are taken from the count of the
 * randomly chosen entry. Configuration is read in Initialize from the relic data's generic
 * parameters. Unlike RelicEffectAddStatusEffectOnSpawn, it has no character filter, graft
 * requirement or HP-based stacks. It checks the untouchable status only at the moment of adding,
 * so an untouchable character still goes through the timing yields and the relic notification but
 * gets no status.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

public sealed class RelicEffectAddStatusEffectOnSpawnCov10Hack : RelicEffectBase, IStatusEffectRelicEffect
{
    private StatusEffectStackData[] statusEffects = Array.Empty<StatusEffectStackData>();
    private SubtypeData characterSubtype = SubtypeData.None;
    private SubtypeData[] excludeCharacterSubtypes = Array.Empty<SubtypeData>();
    private Team.Type targetTeam;
    private bool restrictToRoom;
    private int restrictedRoomIndex;
    /// <summary>
    /// Both flags come from one string: "NoCard" turns off allowFromCard and "OnlyFromCard" turns
    /// on onlyAllowedFromCard; any other value allows every origin.
    /// </summary>
    private bool allowFromCard;
    private bool onlyAllowedFromCard;
    /// <summary>
    /// Notifications from this effect are turned off.
    /// </summary>
    public override bool CanShowNotifications => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        var propDescriptions = new PropDescriptions();

        propDescriptions[RelicEffectFieldNames.ParamSourceTeam.GetFieldName()] = new PropDescription("Target Team");
        propDescriptions[RelicEffectFieldNames.ParamInt.GetFieldName()] = new PropDescription("Restrict to Room Index");
        propDescriptions[RelicEffectFieldNames.ParamBool.GetFieldName()] = new PropDescription("Restrict to Room?");
        propDescriptions[RelicEffectFieldNames.ParamString.GetFieldName()] = new PropDescription("NoCard / OnlyFromCard", "NoCard = The status effect is only added to characters that aren't summoned from a card. OnlyFromCard = The status effect is only added to characters that are summoned from a card.");
        propDescriptions[RelicEffectFieldNames.ParamCharacterSubtype.GetFieldName()] = new PropDescription("Required Subtype");
        propDescriptions[RelicEffectFieldNames.ParamExcludeCharacterSubtypes.GetFieldName()] = new PropDescription("Excluded Subtypes");
        propDescriptions[RelicEffectFieldNames.ParamStatusEffects.GetFieldName()] = new PropDescription("Status Effects");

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
        allowFromCard = relicEffectData.GetParamString() != "NoCard";
        onlyAllowedFromCard = relicEffectData.GetParamString() == "OnlyFromCard";
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        bool charSubTypeIsPyre = characterSubtype.IsPyre;

        // The character counts as from a card only when the card's spawn data matches its source
        // data, and the cardless status overrides that to false.
        bool charFromCard = fromCard != null && fromCard.GetSpawnCharacterData() == character.GetSourceCharacterData();
        if (character.HasStatusEffect("cardless"))
        {
            charFromCard = false;
        }


        if (charFromCard && allowFromCard == false)
            yield break;

        if (charFromCard == false && onlyAllowedFromCard)
            yield break;

        // The immune status blocks the add unless the required subtype is pyre.
        if (!targetTeam.HasFlag(character.GetTeamType()) || (charSubTypeIsPyre == false && character.HasStatusEffect("immune")) || character.IsPurified())
            yield break;

        foreach (var excludeSubtype in excludeCharacterSubtypes)
        {
            if (character.GetHasSubtype(excludeSubtype))
                yield break;
        }

        // The room restriction compares the configured index with the character's current room.
        if (restrictToRoom && restrictedRoomIndex != character.GetCurrentRoom(false).GetRoomIndex())
            yield break;

        // With no configured status it logs an error and stops before touching the random stream.
        if (statusEffects.Length == 0)
        {
            Log.Error(LogGroups.Gameplay, $"Cannot run {nameof(RelicEffectAddStatusEffectOnSpawn)} to {character} because no status effect is set in data.");
            yield break;
        }

        // The stream advances here even if the subtype check below then fails.
        int statusIndex = RandomManager.Range(0, statusEffects.Length, RngId.Battle);

        // A count of 0 or less is raised to 1; a count of 4 stays 4.
        int stackCount = statusEffects[statusIndex].count > 0 ? statusEffects[statusIndex].count : 1;

        SaveManager saveManager = coreGameManagers.GetSaveManager();

        if (character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, characterSubtype))
        {
            yield return TimingYieldIfNonCovenant(TimingContext.PreFire, saveManager);

            // Params are created fresh here and do not set the spawn effect flag.
            var addStatusEffectParams = new CharacterState.AddStatusEffectParams
            {
                overrideImmunity = charSubTypeIsPyre,
                sourceRelicState = _srcRelicState
            };
            
            // Untouchable characters skip only the add; the notification below still fires.
            if (!character.HasStatusEffect("untouchable"))
            {
                character.AddStatusEffect(statusEffects[statusIndex].statusId, stackCount, addStatusEffectParams);
            }
            
            NotifyRelicTriggered(coreGameManagers.GetRelicManager(), character);

            yield return TimingYieldIfNonCovenant(TimingContext.PostFire, saveManager);
        }
    }

    /// <summary>
    /// True only when the required subtype is pyre and the target team is exactly Monsters.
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
