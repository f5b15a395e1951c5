/*
 * Spawn modifier that gives its character an attack bonus equal to the total hivemind stacks held
 * by living characters from the hero manager in the tower. On spawn it stores the character,
 * applies a unique upgrade tagged with a fixed id, then resyncs that upgrade. The static
 * SyncAllHivemindKillerUpgradeStats recomputes the total and resyncs every living monster with the
 * hivemindkiller status. A resync removes the tagged upgrade, sets its attack damage to the stack
 * total and applies it again. Title and description keys come from a soul looked up in Initialize,
 * with empty strings as the fallback.
 */
using LansaLix;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using TriggerEnum = CharacterTriggerData.Trigger;

public sealed class RoomStateHivemindKillerModifier : RoomStateModifierBase, IRoomStateSpawnModifier
{
    /// <summary>
    /// Holds the character passed to OnThisCharacterSpawned; it stays unset until that spawn
    /// happens.
    /// </summary>
    private WeakRef<CharacterState> modOwnerCharacter;

    private const string hivemindUpgradeId = "RoomStateHivemindKillerModifierUpgrade";
    private const string sproutSoulDataId = "89f86b55-f867-42d4-9128-0ebc6c82bcaf";

    private SoulData sproutSoul;

    public override bool GetShowTooltip()
    {
        return true;
    }

    public override void Initialize(RoomModifierData setRoomModifierData, SaveManager saveManager)
    {
        base.Initialize(setRoomModifierData, saveManager);

        // The soul found here supplies the title and description keys below.
        sproutSoul = saveManager.GetAllGameData().FindSoulData(sproutSoulDataId);
    }

    public override string GetDescriptionKey()
    {
        // A missing soul or key ends in string.Empty rather than null.
        return GameObjectUtil.OrNull(sproutSoul)?.GetDescriptionKey() ?? string.Empty;
    }

    public override string GetTitleKey()
    {
        return GameObjectUtil.OrNull(sproutSoul)?.GetNameKey() ?? string.Empty;
    }

    public IEnumerator OnThisCharacterSpawned(CharacterState spawnedChar, ICoreGameManagers coreGameManagers)
    {
        modOwnerCharacter = spawnedChar;

        // The upgrade carries only its id and uniqueness here; its attack damage is filled in by
        // the resync below, which finds it again by that id.
        var statusEffectSummoned = new CardUpgradeState();
        statusEffectSummoned.Setup();
        statusEffectSummoned.SetCardUpgradeDataId(hivemindUpgradeId);
        statusEffectSummoned.SetIsUnique(true);

        yield return modOwnerCharacter.Ref.ApplyCardUpgrade(statusEffectSummoned);

        using (GenericPools.GetList<CharacterState>(out List<CharacterState> charactersInTower))
        {
            // Passing null means only characters the hero manager already reports are counted.
            int numHiveMindStacks = GetTowerHivemindStacks(null, charactersInTower, coreGameManagers);

            if (modOwnerCharacter != null)
            {
                yield return SyncUnitUpgradeStats(modOwnerCharacter.Ref, numHiveMindStacks);
            }
        }
    }

    public IEnumerator OnOtherCharacterSpawned(CharacterState spawnedChar, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    /// <summary>
    /// Counts hivemind stacks with the given character included even if the hero manager does not
    /// list it yet, then resyncs every living hivemind-killer unit to that same total.
    /// </summary>
    public static IEnumerator SyncAllHivemindKillerUpgradeStats(CharacterState spawnedHivemindCharacter, ICoreGameManagers coreGameManagers)
    {
        using (GenericPools.GetList<CharacterState>(out List<CharacterState> charactersInTower))
        {
            int numHiveMindStacks = GetTowerHivemindStacks(spawnedHivemindCharacter, charactersInTower, coreGameManagers);

            using (GenericPools.GetList<CharacterState>(out List<CharacterState> hivemindKillerUnits))
            {
                GetTowerHivemindKillerUnits(hivemindKillerUnits, coreGameManagers);

                foreach (var character in hivemindKillerUnits)
                {
                    yield return SyncUnitUpgradeStats(character, numHiveMindStacks);
                }
            }
        }
    }

    /// <summary>
    /// Characters without the tagged upgrade are skipped. Otherwise the upgrade is removed before
    /// its attack damage changes and is then applied again, e.g. heroes with 3 and 2 stacks give it
    /// attack damage 5.
    /// </summary>
    private static IEnumerator SyncUnitUpgradeStats(CharacterState character, int hivemindStacks)
    {
        CardUpgradeState hivemindKillerUpgrade = FindUpgrade(character, hivemindUpgradeId);

        if (hivemindKillerUpgrade == null)
        {
            yield break;
        }

        yield return character.RemoveCardUpgrade(hivemindKillerUpgrade);

        hivemindKillerUpgrade.SetAttackDamage(hivemindStacks);

        yield return character.ApplyCardUpgrade(hivemindKillerUpgrade);
    }
    
    /// <summary>
    /// Fills the out list with monster-manager tower characters that pass the shared status check
    /// for hivemindkiller.
    /// </summary>
    private static void GetTowerHivemindKillerUnits(List<CharacterState> hivemindKillerTargetsOut, ICoreGameManagers coreGameManagers)
    {
        MonsterManager monsterManager = coreGameManagers.GetMonsterManager();

        using (GenericPools.GetList<CharacterState>(out List<CharacterState> towerCharacters))
        {
            monsterManager.AddCharactersInTowerToList(towerCharacters);

            foreach (var character in towerCharacters)
            {
                if (HasStatusEffect(character, "hivemindkiller"))
                {
                    // Units that are dead and cannot be revived get no resync.
                    if (character.IsDeadAndUnrevivable)
                    {
                        continue;
                    }

                    hivemindKillerTargetsOut.Add(character);
                }
            }
        }
    }

    /// <summary>
    /// Sums hivemind stacks over qualifying characters and appends each of them to the out list.
    /// </summary>
    private static int GetTowerHivemindStacks(CharacterState spawnedHivemindCharacter, List<CharacterState> hivemindTargetsOut, ICoreGameManagers coreGameManagers)
    {
        HeroManager heroManager = coreGameManagers.GetHeroManager();
        int numHiveMindStacks = 0;

        using (GenericPools.GetList<CharacterState>(out List<CharacterState> towerCharacters))
        {
            heroManager.AddCharactersInTowerToList(towerCharacters);

            // The extra character is added only if absent, so its stacks are never counted twice;
            // e.g. listed characters with 4 stacks plus a new one with 1 give 5.
            if (spawnedHivemindCharacter != null && !towerCharacters.Contains(spawnedHivemindCharacter))
            {
                towerCharacters.Add(spawnedHivemindCharacter);
            }

            foreach (var character in towerCharacters)
            {
                if (HasStatusEffect(character, "hivemind"))
                {
                    // Dead characters that cannot be revived neither add stacks nor join the out
                    // list.
                    if (character.IsDeadAndUnrevivable)
                    {
                        continue;
                    }

                    hivemindTargetsOut.Add(character);
                    numHiveMindStacks += character.GetStatusEffectStacks("hivemind");
                }
            }

            return numHiveMindStacks;
        }
    }

    /// <summary>
    /// Shared filter: null characters, destroyed characters and characters for which IsPyreHeart is
    /// true never count as having the status, whatever effects they carry.
    /// </summary>
    private static bool HasStatusEffect(CharacterState character, string statusEffectId)
    {
        if (character == null)
        {
            return false;
        }

        if (character.IsDestroyed)
        {
            return false;
        }

        if (character.IsPyreHeart())
        {
            return false;
        }

        return character.HasStatusEffect(statusEffectId);
    }

    /// <summary>
    /// Returns the first applied upgrade whose id matches, or null when the character is null or
    /// nothing matches.
    /// </summary>
    private static CardUpgradeState FindUpgrade(CharacterState character, string upgradeId)
    {
        CardUpgradeState upgrade = null;

        if (character != null)
        {
            foreach (CardUpgradeState query in character.GetAppliedCardUpgrades())
            {
                if (query.GetCardUpgradeDataId() == upgradeId)
                {
                    upgrade = query;
                    break;
                }
            }
        }

        return upgrade;
    }
}
