/*
 * Sacrifices units chosen by the effect's targeting. In random-in-room mode, targets are also
 * narrowed by subtype. RecollectTargets rebuilds the target list in place on every TestEffect and
 * ApplyEffect call, so the list that is tested and the list that is sacrificed come from separate
 * collections and separate random picks. SacrificeTargets is static and does the actual
 * sacrificing, and CardEffectSacrificeOrFeed calls it directly. Setup caches the effect state so
 * that the tooltip key can read its subtype.
 */
using LansaLix;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.ResourceManagement.ResourceProviders;

[SearchWindowPath("Units")]
public sealed class CardEffectSacrifice : CardEffectBase, ICardEffectStatuslessTooltip
{
    /// <summary>
    /// Set only in Setup. GetTooltipBaseKey reads this field instead of its own argument.
    /// </summary>
    private CardEffectState cachedState = null;

    public override bool CanRandomizeTargetMode => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStr), new PropDescription("Targets Status Effect Id", "For target mode FrontWithStatus, gets the front target with this status effect.") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamSubtype), new PropDescription("Target Subtype", "") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool), new PropDescription("Do Not Fully Remove", "Whether to immediately remove the dead unit from the room.") },
        };
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        cachedState = cardEffectState;
        base.Setup(cardEffectState);
    }
    private void RecollectTargets(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // In every other target mode, the incoming targets are kept as they are, with no subtype
        // filter.
        if (cardEffectState.GetTargetMode() != TargetMode.RandomInRoom) {
            return;
        }

        var saveManager = coreGameManagers.GetSaveManager();
        TargetHelper.CollectTargets(cardEffectState, cardEffectParams, coreGameManagers, saveManager.PreviewMode);
        // Iterates backward so RemoveAt does not shift entries that have not been visited yet.
        for (int i = cardEffectParams.targets.Count-1; i >= 0; i--) {
            CharacterState character = cardEffectParams.targets[i];
            if (!character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, cardEffectState.GetParamSubtype())) {
                cardEffectParams.targets.RemoveAt(i);
            }
        }

        if (cardEffectParams.targets.Count > 0) {
            // Preview draws from BattleTest instead of the Battle RNG.
            var rngId = saveManager.PreviewMode ? RngId.BattleTest : RngId.Battle;
            // Example: with 3 matching units, Range picks an index from 0 to 2 and the list
            // shrinks to that one unit. If none match, the list stays empty and TestEffect fails.
            var randomTarget = cardEffectParams.targets[RandomManager.Range(0, cardEffectParams.targets.Count, rngId)];
            cardEffectParams.targets.Clear();
            cardEffectParams.targets.Add(randomTarget);
        }
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        RecollectTargets(cardEffectState, cardEffectParams, coreGameManagers);
        return cardEffectParams.targets.Count > 0;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        RecollectTargets(cardEffectState, cardEffectParams, coreGameManagers);
        yield return SacrificeTargets(cardEffectState, cardEffectParams, cardEffectState.GetParamBool(), coreGameManagers);
    }

    public static IEnumerator SacrificeTargets(CardEffectState cardEffectState, CardEffectParams cardEffectParams, bool doNotFullyRemove, ICoreGameManagers coreGameManagers)
    {
        CharacterState triggeredCharacter = null;
        // triggeredCharacter is set whenever the played card is a unit ability with an activator,
        // and it is passed to every Sacrifice call. The own-ability trigger fires only if the
        // activator is among the targets, and it runs before any sacrifice.
        if (cardEffectParams.playedCard != null && cardEffectParams.playedCard.IsUnitAbility()
            && cardEffectParams.characterThatActivatedAbility != null)
        {
            triggeredCharacter = cardEffectParams.characterThatActivatedAbility;
            if (cardEffectParams.targets.Contains(triggeredCharacter)) {
                yield return coreGameManagers.GetCombatManager().QueueAndRunTrigger(triggeredCharacter, CharacterTriggerData.Trigger.OnOwnAbilityActivated);
            }
        }
        foreach (CharacterState target in cardEffectParams.targets)
        {
            // Targets are sacrificed in list order, each finishing before the next begins.
            yield return target.Sacrifice(cardEffectParams.playedCard, false, doNotFullyRemove, triggeredCharacter);
        }
    }

    public string GetTooltipBaseKey(CardEffectState cardEffectState) {
        // Adds "_NoSubtype" only when the cached subtype is none. Before Setup, the plain key is
        // returned.
        var noSubtypeString = cachedState is not null && cachedState.GetParamSubtype().IsNone ? "_NoSubtype" : string.Empty;
        return "CardEffectSacrifice" + noSubtypeString;
    }

    public override string GetDescriptionAsTrait(CardEffectState cardEffectState) {
        if (cardEffectState.GetParamSubtype() is not null && !cardEffectState.GetParamSubtype().IsNone) {
            // Inserts the subtype's localized name into the localized format string.
            return string.Format("CardEffectSacrifice_AsTrait_WithSubtype".Localize(), cardEffectState.GetParamSubtype().LocalizedName);
        }
        return "CardEffectSacrifice_AsTrait".Localize();
    }

    public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager)
    {
        return 0;
    }
}
