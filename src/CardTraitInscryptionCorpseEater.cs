/*
 * When a monster dies during the player action phase, this trait plays its own card in the dead
 * unit's room with the death spawn point passed along. It first checks CanPlayHandCard and logs
 * the reason when play is not allowed. After the play call, the card goes to the standby pile.
 */
using System;
using LansaLix;
using LansaLix.Logging;

public sealed class CardTraitInscryptionCorpseEater : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override void OnCharacterKilled(CharacterState killedUnit, SpawnPoint spawnPoint,
        ICoreGameManagers coreGameManagers)
    {
        var cardManager = coreGameManagers.GetCardManager();
        var combatManager = coreGameManagers.GetCombatManager();
        var thisCardState = GetCard();
        // Only monster deaths during the player action phase trigger the trait, and missing
        // managers also stop it.
        if (cardManager == null || combatManager == null || !combatManager.IsPlayerActionPhase() || 
            killedUnit.GetTeamType() != Team.Type.Monsters)
        {
            return;
        }

        var room = spawnPoint.GetRoomOwner();
        if (room == null)
        {
            return;
        }
        
        if (!cardManager.CanPlayHandCard(thisCardState, room.GetRoomIndex(), 
                null, null, null, out var error))
        {
            Log.Info(LogGroups.Gameplay, $"CardTraitInscryptionCorpseEater.OnCharacterKilled: Can't play card: {error}");
            return;
        }
        
        // The spawn point where the unit died is passed to the play call.
        cardManager.PlayAnyCard(thisCardState, out var playError, null, spawnPoint, 
            true);
        
        // Send the card to the standby pile.
        cardManager.MoveToStandByPile(thisCardState, true, true);
    }

    public override string GetCardText()
    {
        var cardText = LocalizationExtensions.Localize("CardTraitInscryptionCorpseEater_CardText");
        // The trait's integer parameter is formatted into the localized text, and the result is
        // wrapped in bold tags.
        cardText = String.Format(cardText, GetParamInt());
        return $"<b>{cardText}</b>";
    }
}
