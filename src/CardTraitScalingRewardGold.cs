/*
 * Grants gold scaled by a tracked card statistic: when the card is discarded after being played,
 * ParamInt times the stat is added to or taken from the player's gold. The effect text estimates
 * the amount, adjusts it through the save manager, and words it as spending when it is negative.
 */
using System.Collections;
using UnityEngine;

public sealed class CardTraitScalingRewardGold : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Coins Per Stat") },
        }.Add(CreateStatValueDataInspectorDescriptions());
    }

    public override IEnumerator OnCardDiscarded(CardManager.DiscardCardParams discardCardParams, ICoreGameManagers coreGameManagers)
    {
        // A discard that was not a play ends the coroutine without changing gold.
        if (discardCardParams.wasPlayed == false)
        {
            yield break;
        }

        PlayerManager playerManager = coreGameManagers.GetPlayerManager();
        CardStatistics cardStatistics = coreGameManagers.GetCardStatistics();

        int amount = GetAdditionalGold(cardStatistics);
        // The second argument is true only for a positive amount, so a zero or negative amount
        // passes false.
        yield return playerManager.AdjustGold(amount, amount > 0);
    }

    public override int GetAdditionalGoldAmount(int amount, CardStatistics cardStats)
    {
        // Ignores the incoming amount and returns only this trait's stat-scaled gold.
        return GetAdditionalGold(cardStats);
    }

    private int GetAdditionalGold(CardStatistics cardStatistics)
    {
        int amount = cardStatistics.GetStatValue(StatValueData);
        return GetParamInt() * amount;
    }

    public override int GetModifiedParamInt(SaveManager saveManager)
    {
        if (saveManager != null)
        {
            // Runs ParamInt through the save manager's gold adjustment; without a save manager the
            // raw value is used.
            return saveManager.GetAdjustedGoldAmount(GetParamInt());
        }

        return GetParamInt();
    }

    public override bool HasMultiWordDesc()
    {
        return true;
    }

    public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
    {
        if (cardStatistics != null && cardStatistics.GetStatValueShouldDisplayOnCardNow(StatValueData))
        {
            int amount = 0;
            var trackedValueType = GetParamTrackedValue();
            // For cost-based stats the text predicts the value instead of reading the statistic.
            // Cards that consume remaining energy use the player's current energy, and other cards
            // use their computed cost in the selected room. The result is multiplied by ParamInt,
            // so a cost of 2 and ParamInt 5 show 10.
            if (trackedValueType == CardStatistics.TrackedValueType.PlayedCost ||
                trackedValueType == CardStatistics.TrackedValueType.UnmodifiedPlayedCost)
            {
                var game = AllGameManagers.Instance;
                if (game == null)
                {
                    return string.Empty;
                }

                var card = GetCard();
                if (card.IsConsumeRemainingEnergyCostType())
                {
                    amount = game.GetPlayerManager().GetEnergy();
                }
                else
                {
                    var roomManager = game.GetRoomManager();
                    // Without a room manager, the room index falls back to 0 and the room to null.
                    int selectedRoomInd = GameObjectUtil.OrNull(roomManager)?.GetSelectedRoom() ?? 0;
                    var selectedRoom = GameObjectUtil.OrNull(roomManager)?.GetRoom(selectedRoomInd);
                    amount = card.GetCost(cardStatistics, game.GetMonsterManager(), relicManager, selectedRoom);
                }

                int perCost = GetParamInt();
                amount *= perCost;
            }
            else
            {
                amount = GetAdditionalGold(cardStatistics);
            }

            if (saveManager != null)
            {
                amount = saveManager.GetAdjustedGoldAmount(amount);
            }

            // A negative total shows as spending its absolute value, so -10 reads as spend 10.
            if (amount < 0)
            {
                return "CardTraitScalingSpendGold_CurrentScaling_CardText".Localize(Mathf.Abs(amount));
            }
            else
            {
                return "CardTraitScalingRewardGold_CurrentScaling_CardText".Localize(amount);
            }
        }
        return string.Empty;
    }
}
