/*
 * At the start of each turn, applies a configured card upgrade to the front monster in every room,
 * except the pyre heart, and mirrors that upgrade onto the card that spawned the monster.
 * CollectTargets rebuilds a shared list of targets, once in testing mode for the test and again
 * for the apply step. The apply step walks the list room by room with timing pauses and relic
 * notifications. The effect may also run in preview mode, where the spawner card is left
 * untouched.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectModifyFrontInRoomCharacterMaxHealthEachTurn : RelicEffectBase, ITurnPhaseStartOfTurnRelicEffect
{
    /// <summary>
    /// Reused between calls and cleared at the start of each CollectTargets, so it only holds the
    /// latest collection.
    /// </summary>
    private List<CharacterState> roomCharacters = new List<CharacterState>();
    private CardUpgradeData upgradeData = null;

    public override bool CanApplyInPreviewMode => true;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Card Upgrade");
        return propDescriptions;
    }

    void CollectTargets(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers, bool isTesting)
    {
        roomCharacters.Clear();
        RoomManager roomManager = coreGameManagers.GetRoomManager();

        for (int i = 0; i < roomManager.GetNumRooms(); i++)
        {
            // Each call appends to roomCharacters through the ref parameter, so targets from all
            // rooms build up in one list.
            TargetHelper.CollectTargets(new TargetHelper.CollectTargetsData()
            {
                targetMode = TargetMode.FrontInRoom,
                targetModeHealthFilter = CardEffectData.HealthFilter.Both,
                targetTeamType = Team.Type.Monsters,
                roomIndex = i,
                inCombat = false,
                isTesting = isTesting
            }, coreGameManagers, ref roomCharacters);
        }

        // filter out the pyre heart
        for (int i = roomCharacters.Count - 1; i >= 0; i--)
        {
            // Walking backwards keeps RemoveAt from shifting an unvisited entry into the current
            // index.
            if (roomCharacters[i].IsPyreHeart())
                roomCharacters.RemoveAt(i);
        }
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        upgradeData = relicEffectData.GetParamCardUpgradeData();
    }

    public bool TestEffectStartOfTurn(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CollectTargets(relicEffectParams, coreGameManagers, true);

        return roomCharacters.Count > 0;
    }

    public IEnumerator ApplyEffectStartOfTurn(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        RoomManager roomManager = coreGameManagers.GetRoomManager();

        CollectTargets(relicEffectParams, coreGameManagers, false);

        foreach (CharacterState character in roomCharacters)
        {
            yield return roomManager.GetRoomUI().SetSelectedRoom(character.GetCurrentRoomIndex(), false);

            yield return TimingYieldIfNonCovenant(TimingContext.PreFire, saveManager);

            // A fresh upgrade state is made for each character, so the one added to that
            // character's spawner card is not shared with other targets.
            CardUpgradeState upgradeState = new CardUpgradeState();
            upgradeState.Setup(upgradeData, false, false);
            yield return character.ApplyCardUpgrade(upgradeState, false, "", true);

            CardState spawnerCard = character.GetSpawnerCard();
            if (spawnerCard != null && !saveManager.PreviewMode)
            {
                // Only apply spawn card status on regular spawns.
                if (character.GetSourceCharacterData() == spawnerCard.GetSpawnCharacterData() || spawnerCard.GetSpawnCharacterData() == null)
                {
                    CardAnimator.CardUpgradeAnimationInfo animationInfo = new CardAnimator.CardUpgradeAnimationInfo(spawnerCard, upgradeState, CardPile.None, CardPile.DeckPileTop, 1, 1);
                    CardAnimator.DoAddRecentCardUpgrade.Dispatch(animationInfo);

                    spawnerCard.GetTemporaryCardStateModifiers().AddUpgrade(upgradeState);
                    spawnerCard.UpdateCardBodyText();
                }
            }

            NotifyRelicTriggered(relicManager, character);
            yield return TimingYieldIfNonCovenant(TimingContext.PostFire, saveManager);
        }
    }

    public override string GetActivatedDescription()
    {
        // Fills the localized activation text with the bonus HP of the configured upgrade.
        return string.Format(_srcRelicState.GetRelicActivatedKey().Localize(), upgradeData.GetBonusHP());
    }
}
