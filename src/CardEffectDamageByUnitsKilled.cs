/*
 * Sacrifices qualifying monster-team targets, then hits every hero-team target with damage equal
 * to the number sacrificed times a multiplier. Setup resolves the multiplier and the subtype once.
 * Both collection methods rebuild the same toProcessCharacters list from the effect's target list.
 * The sacrifice count must therefore be read before the second collection overwrites the list,
 * which is why ApplyEffect computes damage first. TestEffect passes only when at least one target
 * could be sacrificed.
 */
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Damage")]
public sealed class CardEffectDamageByUnitsKilled : CardEffectBase
{
    // Team that needs to be sacrificed in order to activate the effect
    private const Team.Type sourceTeam = Team.Type.Monsters;
    // Team that receives the effect
    private const Team.Type targetTeam = Team.Type.Heroes;

    /// <summary>
    /// What None matches is decided by DoesCharacterPassSubtypeCheck, not here.
    /// </summary>
    private SubtypeData subtypeData = SubtypeData.None;

    private int damageMultiplier;

    /// <summary>
    /// Scratch list shared by both collection methods and by TestEffect and ApplyEffect. Its
    /// contents are only meaningful until the next collection call.
    /// </summary>
    readonly List<CharacterState> toProcessCharacters = new List<CharacterState>();

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt),
                new PropDescription("Damage Multiplier", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange),
                new PropDescription("Use Range For Damage Multiplier", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt),
                new PropDescription("Min Damage Multiplier", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt),
                new PropDescription("Max Damage Multiplier", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier),
                new PropDescription("Range Multiplier", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStr),
                new PropDescription("Subtype", "")
            }
        };
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);

        damageMultiplier = cardEffectState.GetIntInRange();

        string subtypeKey = cardEffectState.GetParamStr();
        // Linear search by key. The first match wins and returns early, so a duplicate key
        // resolves to the earlier entry in AllData. If nothing matches, subtypeData keeps whatever
        // value it already had.
        foreach (SubtypeData subtype in SubtypeManager.AllData)
        {
            if (subtype.Key == subtypeKey)
            {
                subtypeData = subtype;
                return;
            }
        }
    }

    void CollectSourceTargets(CardEffectParams cardEffectParams)
    {
        toProcessCharacters.Clear();
        toProcessCharacters.AddRange(cardEffectParams.targets);

        // Filter out all targets that aren't in the source team, e.g. characters
        // which do NOT have the trigger subtype etc.
        for (int i = toProcessCharacters.Count - 1; i >= 0; i--)
        {
            CharacterState character = toProcessCharacters[i];

            if (character.GetTeamType() != sourceTeam)
            {
                toProcessCharacters.RemoveAt(i);
            }
            else if (!character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, subtypeData))
            {
                toProcessCharacters.RemoveAt(i);
            }
            else if (character.IsChampion() ||
                     character.IsMiniboss() ||
                     character.IsOuterTrainBoss() ||
                     character.IsPyreHeart())
            {
                // These targets cannot be sacrificed
                toProcessCharacters.RemoveAt(i);
            }
        }
    }

    void CollectTargetTargets(CardEffectParams cardEffectParams)
    {
        toProcessCharacters.Clear();
        toProcessCharacters.AddRange(cardEffectParams.targets);

        // Same backwards removal, keeping only characters on the hero team.
        for (int i = toProcessCharacters.Count - 1; i >= 0; i--)
        {
            if (toProcessCharacters[i].GetTeamType() != targetTeam)
            {
                toProcessCharacters.RemoveAt(i);
            }
        }
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        CollectSourceTargets(cardEffectParams);
        return (toProcessCharacters.Count > 0);
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CollectSourceTargets(cardEffectParams);
        // The count is taken before any sacrifice and before CollectTargetTargets reuses the list.
        // For example, 3 sacrificed monsters with a multiplier of 4 give 12 damage to each hero.
        int damage = toProcessCharacters.Count * damageMultiplier;

        foreach (CharacterState character in toProcessCharacters)
        {
            // Each sacrifice is awaited in turn, and the effect's selfTarget is passed through as
            // the last argument.
            yield return character.Sacrifice(null, false, false, cardEffectParams.selfTarget);
        }

        // Pauses for the active timing's post-fire delay between the sacrifices and the damage.
        yield return CoreUtil.WaitForSecondsOrBreak(coreGameManagers.GetSaveManager().GetActiveTiming().CharacterTriggerPostFire);

        // Re-collects from the original target list, replacing the sacrificed characters with
        // hero-team targets. With no hero targets, no damage is dealt.
        CollectTargetTargets(cardEffectParams);
        foreach (CharacterState character in toProcessCharacters)
        {
            yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(damage, character, new CombatManager.ApplyDamageToTargetParameters
            {
                selfTarget = cardEffectParams.selfTarget,
                appliedVfx = cardEffectState.GetAppliedVFX(),
                appliedVfxId = cardEffectParams.appliedVfxId
            });
        }
    }
}
