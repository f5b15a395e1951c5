/*
 * Runtime state of a card-driven attachment on a train room. It builds CardUpgradeState objects
 * from the card's upgrade data and creates room state modifiers by reflection from those upgrades.
 * It also tracks the ability cooldown and which characters currently carry its upgrades.
 * ApplyToCharacter and RemoveFromCharacter are coroutines that add or strip every upgrade on one
 * character and update _charactersImpacted. Remove deactivates the attachment and strips all
 * tracked characters. Null, destroyed or dead characters without undying are pruned from the
 * impacted list before each of these reads it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public class TrainRoomAttachmentState
{
    public struct Options
    {
        public bool isIgnoreBosses;
    }
    
    public Team.Type TrainSide => _trainSide;
    public IReadOnlyList<(CardUpgradeState, CardUpgradeData)> UpgradeStates => _upgradeStates;
    public AdditionalTooltipData[] AdditionalTooltipDatas => _additionalTooltipDatas;
    public TrainRoomAttachmentType AttachType => _attachType;
    public bool IsActive => _isActive;
    public IReadOnlyList<IRoomStateModifier> RoomStateModifiers => _roomStateModifiers;
    public CardState CardState => _cardState;
    public string Guid => _guid;
    /// <summary>
    /// Prunes stale characters before returning, so readers never see destroyed or truly dead
    /// entries.
    /// </summary>
    public IReadOnlyList<CharacterState> CharactersImpacted
    {
        get
        {
            CleanupRemovedCharacters();
            return _charactersImpacted;
        }
    }

    /// <summary>
    /// False whenever there is no card state.
    /// </summary>
    public bool HasRoomAbility => _cardState != null && _cardState.IsTrainRoomAttachmentWithAbilityCard();
    public int CurrentAbilityCooldown => _cooldownCurrent;
    
    private CardState _cardState;
    private Team.Type _trainSide;
    private List<(CardUpgradeState, CardUpgradeData)> _upgradeStates = new List<(CardUpgradeState, CardUpgradeData)>();
    private AdditionalTooltipData[] _additionalTooltipDatas;
    private TrainRoomAttachmentType _attachType;
    private bool _isIgnoreBosses;
    private List<CharacterState> _charactersImpacted = new List<CharacterState>();
    private string _guid = string.Empty;
    private List<IRoomStateModifier> _roomStateModifiers = new List<IRoomStateModifier>();
    private bool _isActive;
    private int _cooldownAfterActivated;
    private int _cooldownCurrent;

    /// <summary>
    /// Upgrade states must be filled before SetupRoomStateModifiers runs, because it iterates them.
    /// Cooldowns are set only when the card has a train-room-attachment effect whose upgrade
    /// carries a room ability card; otherwise both stay 0.
    /// </summary>
    public TrainRoomAttachmentState(string guid, ICoreGameManagers coreGameManagers,
        CardState cardState, IEnumerable<CardUpgradeData> upgradeDatas, 
        AdditionalTooltipData[] additionalTooltipDatas, 
        Team.Type trainSide, TrainRoomAttachmentType attachMode, 
        bool ignoreBosses)
    {
        this._guid = guid;
        this._cardState = cardState;
        foreach (var cardUpgradeData in upgradeDatas)
        {
            CardUpgradeState cardUpgradeState = new CardUpgradeState();
            cardUpgradeState.Setup(cardUpgradeData);
            _upgradeStates.Add((cardUpgradeState, cardUpgradeData));
        }
        this._additionalTooltipDatas = additionalTooltipDatas;
        this._trainSide = trainSide;
        this._attachType = attachMode;
        this._isIgnoreBosses = ignoreBosses;
        _isActive = true;
        
        SetupRoomStateModifiers(coreGameManagers);
        
        //Check to see if the card state has room ability
        if (cardState != null && cardState.TryGetCardEffectState<CardEffectAttachTrainRoomAttachment>(out var _, out var cardEffectState))
        {
            CardUpgradeData cardUpgradeData = cardEffectState.GetParamCardUpgradeData();
            if(cardUpgradeData != null)
            {
                CardData cardData = cardUpgradeData.GetRoomAbilityUpgrade();
                if(cardData != null)
                {
                    _cooldownAfterActivated = cardData.GetCooldownAfterActivated();
                    _cooldownCurrent = cardData.GetCooldownAtSpawn();
                }
            }
        }
    }
    
    /// <summary>
    /// Copies every list into this instance's own lists, so adding or removing impacted characters
    /// on the copy does not change the original.
    /// </summary>
    public TrainRoomAttachmentState(TrainRoomAttachmentState toCopy)
    {
        _guid = toCopy._guid;
        _cardState = toCopy._cardState;
        _upgradeStates.Clear();
        _upgradeStates.AddRange(toCopy._upgradeStates);
        _trainSide = toCopy._trainSide;
        _attachType = toCopy._attachType;
        _charactersImpacted.Clear();
        _charactersImpacted.AddRange(toCopy._charactersImpacted);
        _roomStateModifiers.Clear();
        _roomStateModifiers.AddRange(toCopy._roomStateModifiers);
        _isIgnoreBosses = toCopy._isIgnoreBosses;
        _isActive = toCopy._isActive;
        _cooldownAfterActivated = toCopy._cooldownAfterActivated;
        _cooldownCurrent = toCopy._cooldownCurrent;
    }
    
    /// <summary>
    /// Restarts the cooldown at the post-activation value read from the ability card.
    /// </summary>
    public void SetAbilityCooldown()
    {
        _cooldownCurrent = _cooldownAfterActivated;
    }
    
    public void ClearAbilityCooldown()
    {
        _cooldownCurrent = 0;
    }

    /// <summary>
    /// Clamps at zero. Example: current 2 and amount 3 leave 0.
    /// </summary>
    public void ReduceAbilityCooldown(int amout = 1)
    {
        _cooldownCurrent = Math.Max(0, _cooldownCurrent - amout);
    }

    /// <summary>
    /// Only minibosses and outer-train bosses are skipped, and only when the attachment was created
    /// with ignoreBosses.
    /// </summary>
    public bool ShouldIgnoreCharacter(CharacterState characterState)
    {
        if (_isIgnoreBosses)
        {
            // for now we will just bosses and mini-bosses, if for some reason this needs to be elite we can add it.
            if (characterState.IsMiniboss() || characterState.IsOuterTrainBoss())
            {
                return true;
            }
        }

        return false;
    }

    public bool CurrentlyImpactsCharacter(CharacterState characterState)
    {
        return _charactersImpacted.Contains(characterState);
    }
    
    /// <summary>
    /// An already impacted character returns at once, so an upgrade is never applied twice. Each
    /// upgrade's filters run before it is applied, and any failing filter ends the whole coroutine.
    /// In that case the character is not recorded as impacted. The character is added to the list
    /// only after every upgrade has been applied.
    /// </summary>
    public IEnumerator ApplyToCharacter(CharacterState characterState)
    {
        CleanupRemovedCharacters();
        if (CurrentlyImpactsCharacter(characterState))
        {
            yield break;
        }

        // Relic manager is null when no global managers exist, and the filters receive it that
        // way.
        RelicManager relicManager = AllGameManagers.Instance != null ? AllGameManagers.Instance.GetRelicManager() : null;
        foreach (var (cardUpgradeState, _) in _upgradeStates)
        {
            // check to see if the upgrade passes through the filter. Can be multiple so break if we don't pass one.
            foreach (var filterData in cardUpgradeState.GetFilters())
            {
                if (filterData.FilterCharacter(characterState, relicManager) is false)
                {
                    yield break;
                }
            }
            
            yield return characterState.ApplyCardUpgrade(cardUpgradeState, false, _guid, false, false, null, null, this, false);
            yield return characterState.UpdateMoonPhaseUnderstanding();
        }
        
        _charactersImpacted.Add(characterState);
    }

    /// <summary>
    /// Mirrors ApplyToCharacter. A character that is not tracked is ignored, and a failing filter
    /// ends the coroutine with the character still tracked.
    /// </summary>
    public IEnumerator RemoveFromCharacter(CharacterState characterState)
    {
        CleanupRemovedCharacters();
        if (CurrentlyImpactsCharacter(characterState) is false)
        {
            yield break;
        }
        
        RelicManager relicManager = AllGameManagers.Instance != null ? AllGameManagers.Instance.GetRelicManager() : null;
        foreach (var (cardUpgradeState, _) in _upgradeStates)
        {
            foreach (var filterData in cardUpgradeState.GetFilters())
            {
                if (filterData.FilterCharacter(characterState, relicManager) is false)
                {
                    yield break;
                }
            }
            
            yield return characterState.RemoveCardUpgrade(cardUpgradeState, _guid, false, this);
            yield return characterState.UpdateMoonPhaseUnderstanding();
        }
        
        _charactersImpacted.Remove(characterState);
    }

    /// <summary>
    /// Clears _isActive first. It then walks characters and upgrades from last to first, so
    /// upgrades come off in reverse order of application. Unlike RemoveFromCharacter, no filters
    /// are checked here.
    /// </summary>
    public IEnumerator Remove()
    {
        CleanupRemovedCharacters();
        _isActive = false;
        for (int i = _charactersImpacted.Count - 1; i >= 0; i--)
        {
            CharacterState characterState = _charactersImpacted[i];
            for (int j = _upgradeStates.Count - 1; j >= 0; j--)
            {
                var (cardUpgradeState, _) = _upgradeStates[j];
                yield return characterState.RemoveCardUpgrade(cardUpgradeState, _guid, false, this);
                yield return characterState.UpdateMoonPhaseUnderstanding();
            }
        }
        _charactersImpacted.Clear();
    }

    /// <summary>
    /// A dead character stays tracked while it still has undying stacks above zero.
    /// </summary>
    private void CleanupRemovedCharacters()
    {
        _charactersImpacted.RemoveAll(i => i == null || i.IsDestroyed || (i.IsDead && i.GetStatusEffectStacks("undying") <= 0));
    }
    
    /// <summary>
    /// Each room modifier upgrade names a class that is resolved through TypeNameCache and
    /// instantiated with its parameterless constructor. Instances that are not IRoomStateModifier
    /// are dropped. The rest are initialized with the upgrade and the save manager.
    /// </summary>
    private void SetupRoomStateModifiers(ICoreGameManagers coreGameManagers)
    {
        foreach (var upgradeData in _upgradeStates)
        {
            foreach (var roomMod in upgradeData.Item2.GetRoomModifierUpgrades())
            {
                if (Activator.CreateInstance(TypeNameCache.GetType(roomMod.GetRoomStateModifierClassName())) is IRoomStateModifier modifierInstance)
                {
                    modifierInstance.Initialize(roomMod, coreGameManagers.GetSaveManager());
                    _roomStateModifiers.Add(modifierInstance);
                }
            }
        }
    }
}
