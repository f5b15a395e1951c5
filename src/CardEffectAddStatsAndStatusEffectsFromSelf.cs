/*
 * Copies the self target onto each target in three ways: its unbuffed attack damage, its max HP as
 * extra HP, and its visible status effects at the same stack counts. For each target, the statuses
 * are added first and the stat upgrade is then awaited. Outside preview mode, a second upgrade
 * with the same values is then stored on the target's spawner card through
 * CardEffectAddStatsFromSelf.ApplyCardUpgradeToTarget. A missing self target logs an error and
 * nothing happens.
 */
using System.Collections;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectAddStatsAndStatusEffectsFromSelf : CardEffectBase
{
	// ..................................................................................................................

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        // There are no editor fields; every input comes from the self target and the targets list.
        return PropDescriptions.DisplayNone;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        if (cardEffectParams.selfTarget == null) {
            Log.Error(LogGroups.Engine, $"[{nameof(CardEffectAddStatsAndStatusEffectsFromSelf)}] Expected cardEffectParams.selfTarget to be valid");
            yield break;
        }
        
        foreach (CharacterState target in cardEffectParams.targets) {
            // Each target gets a fresh upgrade object, so no state is shared between characters.
            CardUpgradeState cardUpgradeState = new CardUpgradeState();
            cardUpgradeState.Setup();
            // The upgrade id is set to this class name; CardEffectAddStatsFromSelf leaves it
            // unset.
            cardUpgradeState.SetCardUpgradeDataId(nameof(CardEffectAddStatsAndStatusEffectsFromSelf));
            cardUpgradeState.SetAttackDamage(cardEffectParams.selfTarget.GetUnbuffedAttackDamage());
            cardUpgradeState.SetAdditionalHP(cardEffectParams.selfTarget.GetMaxHP());


            // The pooled list covers the whole per-target body, including the yield, so it stays
            // rented while the upgrade coroutine runs.
            using (GenericPools.GetList(out System.Collections.Generic.List<CharacterState.StatusEffectStack> statusEffectList))
            {
                cardEffectParams.selfTarget.GetStatusEffects(ref statusEffectList);
                foreach (CharacterState.StatusEffectStack statusEffectStack in statusEffectList)
                {
                    // Hidden statuses on the self target are not copied.
                    if (statusEffectStack.State.IsHidden())
                    {
                        continue;
                    }

                    // The status with this id is never copied, even when visible.
                    if (statusEffectStack.State.GetStatusId() == "eatmany")
                    {
                        continue;
                    }

                    CharacterState.AddStatusEffectParams addStatusEffectParams = new CharacterState.AddStatusEffectParams();
                    // Each copied status is added with the self target's exact Count, a default
                    // params object and a null source character.
                    target.AddStatusEffect(statusEffectStack.State.GetStatusId(), statusEffectStack.Count, addStatusEffectParams, null, true, false, false, false, false);
                }

                // The stat upgrade is applied after the statuses and awaited before the spawner
                // card is touched.
                yield return target.ApplyCardUpgrade(cardUpgradeState);


                var saveManager = coreGameManagers.GetSaveManager();
                if (!saveManager.PreviewMode)
                {
                    // A separate upgrade object with the same values goes to the spawner card, so
                    // the target and the card do not share an instance.
                    CardUpgradeState spawnerCardUpgradeState = new CardUpgradeState();
                    spawnerCardUpgradeState.Setup();
                    spawnerCardUpgradeState.SetCardUpgradeDataId(nameof(CardEffectAddStatsAndStatusEffectsFromSelf));
                    spawnerCardUpgradeState.SetAttackDamage(cardEffectParams.selfTarget.GetUnbuffedAttackDamage());
                    spawnerCardUpgradeState.SetAdditionalHP(cardEffectParams.selfTarget.GetMaxHP());
                    CardEffectAddStatsFromSelf.ApplyCardUpgradeToTarget(target, spawnerCardUpgradeState, coreGameManagers.GetCardManager());
                }
            }


        }
    }
    // ..................................................................................................................
}
