/*
 * Defines the argument objects passed to relic effect hooks. The base class carries the relic,
 * save and screen managers. Each subclass adds the data for one kind of event. Every subclass
 * constructor copies the three managers from an existing params object, so one base instance can
 * seed many event-specific ones. The event fields themselves are left at their defaults and are
 * assigned after construction.
 */
using System;
using System.Collections.Generic;


public class RelicEffectParams
{
    public RelicManager relicManager;
    public SaveManager saveManager;
    public ScreenManager screenManager;

    /// <summary>
    /// Leaves all three managers null; a caller fills them in before using this as the seed for
    /// other params objects.
    /// </summary>
    public RelicEffectParams()
    {
    }

    /// <summary>
    /// Copies references only, so the new object shares the same manager instances as the source. A
    /// null source throws on the first access.
    /// </summary>
    public RelicEffectParams(RelicEffectParams relicParams)
    {
        relicManager = relicParams.relicManager;
        saveManager = relicParams.saveManager;
        screenManager = relicParams.screenManager;
    }
}

/// <summary>
/// Adds the character an event concerns. The constructor only copies managers, so characterState
/// stays null until assigned.
/// </summary>
public class CharacterRelicEffectParams : RelicEffectParams
{
    public CharacterState characterState;

    public CharacterRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

/// <summary>
/// Extends the character params with the trigger that fired and the two integers and the string
/// that accompany it.
/// </summary>
public sealed class CharacterTriggerRelicEffectParams : CharacterRelicEffectParams
{
    public CharacterTriggerData.Trigger trigger;
    public int paramInt;
    public int paramInt2;
    public string paramString;

    public CharacterTriggerRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

/// <summary>
/// Describes a played card: its state, room index, drop location, statistics and target list.
/// </summary>
public sealed class CardPlayedRelicEffectParams : RelicEffectParams
{
    public CardState cardState;
    public int roomIndex;
    public SpawnPoint dropLocation;
    public CardStatistics cardStatistics;
    public List<CharacterState> targets;
    /// <summary>
    /// Defaults to true, so a play counts as direct unless the caller sets this to false.
    /// </summary>
    public bool fromDirectPlay = true;

    public CardPlayedRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

/// <summary>
/// Holds the played card plus, when triggeredByCard is set, the card that caused the discard
/// modifier.
/// </summary>
public sealed class DiscardModifierRelicEffectParams : RelicEffectParams
{
    public CardState playedCard;
    public bool triggeredByCard;
    public CardState  triggeredCard;
    public DiscardModifierRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class CardDrawnRelicEffectParams : RelicEffectParams
{
    public CardState cardState;
    public CardStatistics cardStatistics;

    public CardDrawnRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class CardAddedToDeckRelicEffectParams : RelicEffectParams
{
    public CardState cardState;
    /// <summary>
    /// Starts false like every bool field without an initializer here.
    /// </summary>
    public bool outRelicTriggered;

    public CardAddedToDeckRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class CardAddedToHandRelicEffectParams : RelicEffectParams
{
    public CardState cardState;

    public CardAddedToHandRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class CardDiscardedRelicEffectParams : RelicEffectParams
{
    /// <summary>
    /// Wraps the card manager's own discard parameters rather than copying their fields.
    /// </summary>
    public CardManager.DiscardCardParams discardCardParams;

    public CardDiscardedRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class CardPostDiscardRelicEffectParams : RelicEffectParams
{
    public CardState cardState;

    public CardPostDiscardRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class EndTurnPreHandDiscardRelicEffectParams : RelicEffectParams
{
    /// <summary>
    /// Defaults to true, so the hand is discarded at end of turn unless this is changed to false.
    /// </summary>
    public bool outDiscardHand = true;

    public EndTurnPreHandDiscardRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class OnStatusEffectAddedRelicEffectParams : CharacterRelicEffectParams
{
    /// <summary>
    /// Starts empty rather than null so that comparisons against a status id need no null check.
    /// </summary>
    public string statusId = string.Empty;
    public int stacksAdded;
    /// <summary>
    /// A System.Type, which the using System line makes available under this short name.
    /// </summary>
    public Type fromEffectType;
    /// <summary>
    /// Created per instance, so every params object has its own list that can be added to without a
    /// null check.
    /// </summary>
    public List<IOnStatusEffectAddedRelicEffect> relicEffects = new List<IOnStatusEffectAddedRelicEffect>();
    public bool fromCardUpgrade;

    public OnStatusEffectAddedRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class GetShouldRemoveRelicEffectParams : CharacterRelicEffectParams
{
    /// <summary>
    /// Starts empty rather than null, as in the status-added params.
    /// </summary>
    public string statusId = string.Empty;

    public GetShouldRemoveRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class OnCardTraitAddedRelicEffectParams : RelicEffectParams
{
    public CardState cardState;
    public CardTraitData cardTraitData;
    public OnCardTraitAddedRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class PostBattleRewardRelicEffectParams : RelicEffectParams
{
    /// <summary>
    /// The reward list is referenced, not copied, so changes through it affect the caller's list.
    /// </summary>
    public List<GrantableRewardData> rewards;
    public PostBattleRewardRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class OnMonsterCardReturnedRelicEffectParams : RelicEffectParams
{
    public CardState card;
    public CardPile cardPile;
    public CharacterState character;

    public OnMonsterCardReturnedRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class CardPurgedRelicEffectParams : RelicEffectParams
{
    public CardState purgedCardState;
    /// <summary>
    /// Starts false like the matching field in the deck-added params.
    /// </summary>
    public bool outRelicTriggered;

    public CardPurgedRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class RuleModifyingRelicAcquiredRelicEffectParams : RelicEffectParams
{
    public RelicModifiedRules relicModifiedRules;

    public RuleModifyingRelicAcquiredRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class MerchantRelicEffectParams : RelicEffectParams
{
    public MerchantGoodState merchantGoodState;
    public MerchantRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class EndOfTurnRelicEffectParams : RelicEffectParams
{
    public RoomState roomState;
    public EndOfTurnRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class CorruptionRelicEffectParams : RelicEffectParams
{
    public int roomIndex;
    public CorruptionRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {
    }
}

public sealed class DeckSortingRelicEffectParams : RelicEffectParams
{
    /// <summary>
    /// The sorted deck list is referenced, not copied; deckScreenMode travels alongside it.
    /// </summary>
    public List<DeckScreen.CardInfo> sortedDeck;
    public DeckScreen.Mode deckScreenMode;

    public DeckSortingRelicEffectParams(RelicEffectParams relicParams) : base(relicParams)
    {

    }
}
