/*
 * Runtime state for status effects on a character: a base class filled from a StatusEffectData by
 * Setup, parameter objects that carry a game event in and results out, and several concrete
 * effects (splash, stealth, timebomb, trample, titanskin and a few that never trigger). A caller
 * calls TestTrigger with the input and output params, and if it returns true runs the Trigger
 * coroutine. Trigger plays the triggered sound, runs the subclass's OnTriggered, and then sets
 * outputTriggerParams.statusTriggered. Setup must run before any getter is used, because every
 * configuration field is copied from the data there. Preview copies rebuild themselves through
 * Setup and a subclass hook.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

/// <summary>
/// Splash: on a direct attack, deals damage to every other living enemy of the attacker in the
/// attacker's current room. The amount grows with the attacker's splash stacks.
/// </summary>
public sealed class StatusEffectSplashState : StatusEffectState
{
    public const string StatusId = "splash";

    /// <summary>
    /// Returns true only for DirectAttack damage, and only when the attacker's room holds at least
    /// one opposite-team character other than the one attacked. Dead characters are excluded and
    /// spawning ones are included. Because the damage dealt in OnTriggered is typed Splash, it can
    /// never pass this test, so splash does not chain off itself.
    /// </summary>
    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        if (inputTriggerParams.attacked == null)
        {
            Log.Warning(LogGroups.Gameplay, "StatusEffectSplashState.OnTriggered() attacked character should not be null!");
            return false;
        }

        if (inputTriggerParams.damageType == Damage.Type.DirectAttack)
        {
            int numStacks = inputTriggerParams.attacker.GetStatusEffectStacks(GetStatusId());

            RoomState parentRoom = inputTriggerParams.attacker.GetCurrentRoom(allowLastKnownRoom: false);

            Team.Type oppositeTeam = Team.GetOppositeTeam(inputTriggerParams.attacker.GetTeamType());

            // The using block disposes the pooled list handle even when the loop returns early.
            using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
            {
                parentRoom.AddCharactersToList(charactersInRoom, oppositeTeam, allowDead: false, allowIsSpawning: true);

                foreach (CharacterState character in charactersInRoom)
                {
                    if (character != inputTriggerParams.attacked)
                    {
                        return true;
                    }
                }
            }

        }
        return false;
    }
    /// <summary>
    /// Reads the stack count once, then damages each qualifying enemy in turn. It yields on each
    /// ApplyDamageToTarget, so one hit fully resolves before the next begins.
    /// </summary>
    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        int numStacks = inputTriggerParams.attacker.GetStatusEffectStacks(GetStatusId());

        RoomState parentRoom = inputTriggerParams.attacker.GetCurrentRoom(allowLastKnownRoom: false);

        Team.Type oppositeTeam = Team.GetOppositeTeam(inputTriggerParams.attacker.GetTeamType());

        using (GenericPools.GetList<CharacterState>(out List<CharacterState> charactersInRoom))
        {
            parentRoom.AddCharactersToList(charactersInRoom, oppositeTeam, allowDead: false, allowIsSpawning: true);
            foreach (CharacterState character in charactersInRoom)
            {
                // The IsDestroyed check skips characters removed after the list was built, for
                // example one killed by an earlier splash hit in this same loop.
                if (character != inputTriggerParams.attacked &&
                    !character.IsDestroyed)
                {
                    yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(
                        GetDamageAmount(numStacks),
                        character,
                        new CombatManager.ApplyDamageToTargetParameters()
                        {
                            damageType = Damage.Type.Splash,
                            selfTarget = inputTriggerParams.attacker,
                            affectedVfx = GetSourceStatusEffectData()?.GetOnAffectedVFX()
                        }
                    );
                }
            }
        }
    }

    /// <summary>
    /// The first stack is worth paramInt and each further stack adds paramSecondaryInt. Example:
    /// paramInt 3, secondary 2, stacks 4 gives 3 + 2*3 = 9. A stack count of 0 or 1 gives just
    /// paramInt.
    /// </summary>
    private int GetDamageAmount(int stacks)
    {
        int paramInt = GetParamInt();
        int paramSecondaryInt = GetParamSecondaryInt();
        int damage = paramInt;
        if (stacks > 1)
        {
            damage += (paramSecondaryInt * (stacks - 1));
        }
        return damage;
    }
}

/// <summary>
/// Serializable record of one status id with its stack count and whether it came from a permanent
/// upgrade. The count defaults to 1.
/// </summary>
[Serializable]
public class StatusEffectStackData
{
    [SerializeField]
    public string statusId;
    [SerializeField]
    public int count = 1;
    [SerializeField]
    public bool fromPermanentUpgrade;

    public override string ToString()
    {
        // Formats as the id, a space, then the count, for example "splash 2".
        return string.Format("{0} {1}", statusId, count);
    }

    /// <summary>
    /// Returns a new instance holding the same three field values.
    /// </summary>
    public StatusEffectStackData Copy()
    {
        StatusEffectStackData val = new StatusEffectStackData();
        val.statusId = this.statusId;
        val.count = this.count;
        val.fromPermanentUpgrade = this.fromPermanentUpgrade;
        return val;
    }
    /// <summary>
    /// Overwrites this instance's three fields from other, so other must not be null.
    /// </summary>
    public void Copy(StatusEffectStackData other)
    {
        statusId = other.statusId;
        count = other.count;
        fromPermanentUpgrade = other.fromPermanentUpgrade;
    }
    /// <summary>
    /// True when both are the same reference, including both null. False when exactly one is null.
    /// Otherwise compares all three fields by value.
    /// </summary>
    public static bool Equals(StatusEffectStackData a, StatusEffectStackData b)
    {
        if (a == b)
        {
            return true;
        }
        if (a == null || b == null)
        {
            return false;
        }
        return a.statusId == b.statusId && a.count == b.count && a.fromPermanentUpgrade == b.fromPermanentUpgrade;
    }
}

public abstract class StatusEffectState
{
    /// <summary>
    /// Used as the starting movementSpeed of every OutputTriggerParams.
    /// </summary>
    public const int DefaultMovementSpeed = 1;

    /// <summary>
    /// Common base of the input and output parameter objects. ToString gives their JSON form
    /// through Unity's JsonUtility, which is handy in logs.
    /// </summary>
    public abstract class TriggerParams
    {
        /// <summary>
        /// Marks an unset count. OutputTriggerParams.count starts at this value and GetNumStacks
        /// maps it to 1.
        /// </summary>
        public const int UNSET = -1;

        public override string ToString()
        {
            return JsonUtility.ToJson(this);
        }
    }

    /// <summary>
    /// Describes the event a status reacts to: the trigger kind, the amounts, the characters
    /// involved, and the card or relic sources.
    /// </summary>
    public sealed class InputTriggerParams : TriggerParams
    {
        public CharacterTriggerData.Trigger triggerType;
        public int heal;
        public int damage;
        public int damageSustained;
        public int damageBlocked;
        public int unmodifiedDamage;
        public int damagePreventedByLifeLink;
        public CharacterState associatedCharacter;
        public CharacterState healTarget;
        public CharacterState attacked;
        public CharacterState attacker;
        public CardState damageSourceCard;
        public CardState healSourceCard;
        public RelicState damageSourceRelic;
        public RelicState suppressingRelic;
        public bool damageSourceCardFinishingResolution;
        public Damage.Type damageType;
        public bool canAttackOrHeal = true;
        public bool canFireTriggers = true;

        public bool fromEaten;

        /// <summary>
        /// Copies back only heal, damage, the two permission flags and damagePreventedByLifeLink
        /// from an output. Code that reads this input afterwards sees those updated values.
        /// damageBlocked, visualDamage, count and the other output fields are not carried over.
        /// </summary>
        public void PropagateOutputResults(OutputTriggerParams outputTriggerParams)
        {
            heal = outputTriggerParams.heal;
            damage = outputTriggerParams.damage;
            canAttackOrHeal = outputTriggerParams.canAttackOrHeal;
            canFireTriggers = outputTriggerParams.canFireTriggers;
            damagePreventedByLifeLink = outputTriggerParams.damagePreventedByLifeLink;
        }
    }

    /// <summary>
    /// Filled in by TestTrigger and OnTriggered to report how the status changed the event. Its
    /// defaults mean "no change": movement at DefaultMovementSpeed, front-in-room targeting, and
    /// attacks and triggers allowed.
    /// </summary>
    public sealed class OutputTriggerParams : TriggerParams
    {
        public int heal;
        public int damage;
        public int damageBlocked;
        /// <summary>
        /// -1 until an effect sets it. Titanskin writes the reduced damage here.
        /// </summary>
        public int visualDamage = -1;
        public int titanSkinDamageSoak;
        public int movementSpeed = DefaultMovementSpeed;
        public int damagePreventedByLifeLink;

        public TargetMode attackTargetMode = TargetMode.FrontInRoom;

        public bool statusTriggered;
        public bool canAttackOrHeal = true;
        public bool canFireTriggers = true;
        public bool supressStatusEffectIcon;
        /// <summary>
        /// Starts as TriggerParams.UNSET. Titanskin stores the number of stacks it used.
        /// </summary>
        public int count = -1;

        /// <summary>
        /// Computed from damage plus damageBlocked, not from the visualDamage field. Example:
        /// damage 4 and blocked 2 gives 6.
        /// </summary>
        public int GetVisualDamage()
        {
            return damage + damageBlocked;
        }
        /// <summary>
        /// An unset count (-1) reads as one stack. Any other value is returned as is, including 0.
        /// </summary>
        public int GetNumStacks()
        {
            if (count == TriggerParams.UNSET)
            {
                return 1;
            }
            return count;
        }
    }

    /// <summary>
    /// All configuration fields from here down to displayCategory are copied from StatusEffectData
    /// in Setup and read through the getters below. Afterwards, only removeAtEndOfTurn can be
    /// changed, through SetRemoveAtEndOfTurn.
    /// </summary>
    private string statusId;
    private Sprite icon;
    private StatusEffectData.TriggerStage triggerStage;
    private List<StatusEffectData.TriggerStage> additionalTriggerStages = new List<StatusEffectData.TriggerStage>();
    private bool hidden;
    private bool removeStackAtEndOfTurn;
    private bool removeAtEndOfTurn;
    private bool removeWhenTriggered;
    private bool removeWhenTriggeredAfterCardPlayed;
    private bool removeAtEndOfTurnIfTriggered;
    private bool removeAtEndOfTurnAfterPostCombat;
    private bool removeDuringDeployment;
    private bool skipTriggerDuringDeployment;
    /// <summary>
    /// Not set by Setup, so it starts false on every instance, preview copies included. It changes
    /// only through SetMarkForRemovalAfterCardPlayed.
    /// </summary>
    private bool markedForRemovalAfterCardPlayed;
    private bool isStackable;
    private bool isPropagatable;
    private bool excludeHeroPropagation;
    private bool excludeMonsterPropagation;
    private bool showStackCount;
    private bool showNotificationsOnRemoval;
    private string paramStr;
    private int paramInt;
    private int paramSecondaryInt;
    private float paramFloat;
    private string appliedSfxName;
    private string triggeredSfxName;
    private StatusEffectData.DisplayCategory displayCategory;
  
    /// <summary>
    /// Kept so preview copies can rerun Setup from the same data, and so subclasses can fetch the
    /// on-affected VFX.
    /// </summary>
    private StatusEffectData _sourceData;
    private CharacterState associatedCharacter; //this is the character that has the status effect
    private bool isPreviewModeCopy;

    /// <summary>
    /// Protected so subclasses can apply relic modifiers. Titanskin adds a relic bonus to its
    /// per-stack magnitude.
    /// </summary>
    protected RelicManager relicManager;

    /// <summary>
    /// Copies every configuration value from the data and binds the owning character and relic
    /// manager. Preview copies call this again with setIsPreviewModeCopy true.
    /// </summary>
    public void Setup(StatusEffectData statusEffectData, RelicManager relicManager, CharacterState character, bool setIsPreviewModeCopy)
    {
        _sourceData = statusEffectData;
        statusId = statusEffectData.GetStatusId();
        icon = statusEffectData.GetIcon();
        triggerStage = statusEffectData.GetPrimaryTriggerStage();
        additionalTriggerStages = statusEffectData.GetAdditionalTriggerStages();
        hidden = statusEffectData.IsHidden();
        removeStackAtEndOfTurn = statusEffectData.GetRemoveStackAtEndOfTurn();
        removeAtEndOfTurn = statusEffectData.GetRemoveAtEndOfTurn();
        removeWhenTriggered = statusEffectData.GetRemoveWhenTriggered();
        removeWhenTriggeredAfterCardPlayed = statusEffectData.GetRemoveWhenTriggeredAfterCardPlayed();
        removeAtEndOfTurnIfTriggered = statusEffectData.GetRemoveAtEndOfTurnIfTriggered();
        removeAtEndOfTurnAfterPostCombat = statusEffectData.GetRemoveAtEndOfTurnAfterPostCombat();
        removeDuringDeployment = statusEffectData.GetRemoveDuringDeployment();
        skipTriggerDuringDeployment = statusEffectData.GetSkipTriggerDuringDeployment();
        isStackable = statusEffectData.IsStackable();
        isPropagatable = statusEffectData.IsPropagatable();
        excludeHeroPropagation = statusEffectData.GetExcludeHeroPropagation();
        excludeMonsterPropagation = statusEffectData.GetExcludeMonsterPropagation();
        showStackCount = statusEffectData.ShowStackCount();
        showNotificationsOnRemoval = statusEffectData.ShowNotificationsOnRemoval();
        paramStr = statusEffectData.GetParamStr();
        paramInt = statusEffectData.GetParamInt();
        paramSecondaryInt = statusEffectData.GetParamSecondaryInt();
        paramFloat = statusEffectData.GetParamFloat();
        displayCategory = statusEffectData.GetDisplayCategory();
        appliedSfxName = statusEffectData.GetAppliedSFXName();
        triggeredSfxName = statusEffectData.GetTriggeredSFXName();
        associatedCharacter = character;
        this.relicManager = relicManager;
        isPreviewModeCopy = setIsPreviewModeCopy;
    }

    /// <summary>
    /// Creates an instance of the runtime subclass through Activator.CreateInstance, so every
    /// subclass needs a public parameterless constructor. Because Setup rereads the data, runtime
    /// changes such as SetRemoveAtEndOfTurn and the card-played mark are not carried into the copy.
    /// </summary>
    private StatusEffectState ShallowCopyForPreview()
    {
        StatusEffectState copy = (StatusEffectState)Activator.CreateInstance(this.GetType());
        copy.Setup(this._sourceData, this.relicManager, this.associatedCharacter, setIsPreviewModeCopy: true);
        return copy;
    }

    /// <summary>
    /// Builds the base copy, then lets the subclass copy any extra state. Room state modifiers are
    /// passed along for subclasses that need them.
    /// </summary>
    public StatusEffectState DeepCopyForPreview(List<IRoomStateModifier> characterRoomStateModifiers)
    {
        StatusEffectState copy = ShallowCopyForPreview();
        CopyStateForPreviewInternal(copy, characterRoomStateModifiers);
        return copy;
    }

    /// <summary>
    /// Hook for subclasses with their own mutable state. The base version copies nothing.
    /// </summary>
    protected virtual void CopyStateForPreviewInternal(StatusEffectState dest, List<IRoomStateModifier> characterRoomStateModifiers)
    {
    }

    public StatusEffectData GetSourceStatusEffectData()
    {
        return _sourceData;
    }
    public string GetStatusId()
    {
        return statusId;
    }
    public bool IsPreviewModeCopy()
    {
        return isPreviewModeCopy;
    }
    /// <summary>
    /// Always asks for the name in its single-stack form.
    /// </summary>
    public virtual string GetDisplayName(bool inBold = false)
    {
        return StatusEffectManager.GetLocalizedName(statusId, stackCount: 1, inBold);
    }
    /// <summary>
    /// By default a status passes its trigger test whenever it is asked.
    /// </summary>
    public virtual bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }
    protected virtual IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }
    /// <summary>
    /// The order is fixed: sound first, then the subclass coroutine, and statusTriggered only once
    /// that coroutine finishes. A caller that stops iterating early leaves the flag false.
    /// </summary>
    public IEnumerator Trigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        SoundManager.PlaySfxSignal.Dispatch(triggeredSfxName);
        yield return OnTriggered(inputTriggerParams, outputTriggerParams, coreGameManagers);
        outputTriggerParams.statusTriggered = true;
    }

    /// <summary>
    /// A non-stackable status is capped at one stack. A stackable one has no practical cap.
    /// </summary>
    public virtual int GetMaxStacks()
    {
        if (!isStackable)
        {
            return 1;
        }
        return int.MaxValue;
    }

    /// <summary>
    /// Hook that lets a subclass ask for extra stacks to be removed. The base asks for none.
    /// </summary>
    public virtual int GetAdditionalStacksToBeRemoved(int currentStackCount, int currentStacksToBeRemoved)
    {
        return 0;
    }

    public virtual void OnStacksAdded(CharacterState character, int numStacksAdded, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers)
    {
    }

    public virtual void OnStacksRemoved(CharacterState character, int numStacksRemoved, ICoreGameManagers coreGameManagers)
    {
    }

    /// <summary>
    /// By default the magnitude equals the stack count. Titanskin overrides this with its soak
    /// value.
    /// </summary>
    public virtual int GetEffectMagnitude(int stacks = 1)
    {
        return stacks;
    }
    public virtual int GetSecondaryEffectMagnitude(int stacks = 1)
    {
        return 0;
    }

    public virtual int GetMagnitudePerStack()
    {
        return 1;
    }

    public virtual int GetSecondaryMagnitudePerStack()
    {
        return 0;
    }

    /// <summary>
    /// By default units stay targetable. Stealth overrides this.
    /// </summary>
    public virtual bool GetUnitIsTargetable(bool inCombat)
    {
        return true;
    }

    /// <summary>
    /// By default the visual damage passed by reference is left unchanged.
    /// </summary>
    public virtual void ModifyVisualDamage(ref int visualDamage, int damageApplied, int unmodifiedDamage, int damageSustained, int damageBlocked, CharacterState attacker, CharacterState target)
    {
    }

    /// <summary>
    /// Returns the enum value as an int, so reordering TriggerOrder members changes the number each
    /// status reports.
    /// </summary>
    public virtual int GetTriggerOrder()
    {
        return (int)TriggerOrder.Default;
    }

    public enum TriggerOrder
    {
        Default,
        Regen,
        Corruption,
        Trample,
        Unstable,
    }

    /// <summary>
    /// Hook for extra firings per stack. The base adds none.
    /// </summary>
    public virtual int GetAdditionalTriggerFireCountPerStack(CharacterState character, CharacterTriggerData.Trigger trigger, int currentStacks)
    {
        return 0;
    }
    /// <summary>
    /// A stage matches if it is the primary stage or appears in the additional stages list.
    /// </summary>
    public bool IsValidTriggerStage(StatusEffectData.TriggerStage testTriggerStage)
    {
        return triggerStage == testTriggerStage || additionalTriggerStages.Contains(testTriggerStage);
    }
    public bool IsHidden()
    {
        return hidden;
    }
    public bool GetRemoveStackAtEndOfTurn()
    {
        return removeStackAtEndOfTurn;
    }
    public bool GetRemoveAtEndOfTurn()
    {
        return removeAtEndOfTurn;
    }
    public bool GetRemoveWhenTriggered()
    {
        return removeWhenTriggered;
    }
    
    public bool GetRemoveWhenTriggeredAfterCardPlayed()
    {
        return removeWhenTriggeredAfterCardPlayed;
    }
    
    public bool GetRemoveAtEndOfTurnIfTriggered()
    {
        return removeAtEndOfTurnIfTriggered;
    }
    public bool GetRemoveAtEndOfTurnAfterPostCombat()
    {
        return removeAtEndOfTurnAfterPostCombat;
    }

    public bool GetRemoveDuringDeployment()
    {
        return removeDuringDeployment;
    }

    public bool GetSkipTriggerDuringDeployment()
    {
        return skipTriggerDuringDeployment;
    }

    public virtual IEnumerator OnPreClearStatusEffects(ICoreGameManagers coreGameManagers)
    {
        yield break;
    }
    public virtual IEnumerator OnPostClearStatusEffects(ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    public void SetMarkForRemovalAfterCardPlayed(bool setMarked)
    {
        markedForRemovalAfterCardPlayed = setMarked;
    }
    public bool GetMarkForRemovalAfterCardPlayed()
    {
        return markedForRemovalAfterCardPlayed;
    }
    public bool IsStackable()
    {
        return isStackable;
    }
    public bool IsPropagatable()
    {
        return isPropagatable;
    }
    public bool GetExcludeHeroPropagation()
    {
        return excludeHeroPropagation;
    }
    public bool GetExcludeMonsterPropagation()
    {
        return excludeMonsterPropagation;
    }
    public bool ShowStackCount()
    {
        return showStackCount;
    }
    /// <summary>
    /// Hidden statuses never show removal notifications, whatever the data flag says.
    /// </summary>
    public bool ShowNotificationsOnRemoval()
    {
        return showNotificationsOnRemoval && !hidden;
    }
    public void SetRemoveAtEndOfTurn(bool value)
    {
        removeAtEndOfTurn = value;
    }
    public Sprite GetIcon()
    {
        return icon;
    }
    public StatusEffectData.DisplayCategory GetDisplayCategory()
    {
        return displayCategory;
    }
    public CharacterState GetAssociatedCharacter()
    {
        return associatedCharacter;
    }
    public string GetParamStr()
    {
        return paramStr;
    }
    public int GetParamInt()
    {
        return paramInt;
    }

    public int GetParamSecondaryInt()
    {
        return paramSecondaryInt;
    }

    public float GetParamFloat()
    {
        return paramFloat;
    }
    public string GetAppliedSfxName()
    {
        return appliedSfxName;
    }

    public string GetTriggeredSfxName()
    {
        return triggeredSfxName;
    }
    /// <summary>
    /// By default removal during the relentless phase is allowed.
    /// </summary>
    public virtual bool PreventRemovalDuringRelentlessPhase { get { return false; } }
}

/// <summary>
/// Stealth: the unit cannot be targeted in combat but stays targetable outside it.
/// </summary>
[SearchWindowPathAttribute("Core")]
public sealed class StatusEffectStealthState : StatusEffectState
{
    public const string StatusId = "stealth";

    public override bool GetUnitIsTargetable(bool inCombat)
    {
        return !inCombat;
    }
}

/// <summary>
/// No overrides, so it uses the base behaviour: it always passes TestTrigger and its OnTriggered
/// does nothing.
/// </summary>
[SearchWindowPathAttribute("Clan")]
public sealed class StatusEffectStygianBlessingState : StatusEffectState
{
    public const string StatusId = "stygian_blessing";
}

/// <summary>
/// Timebomb: when triggered with no stacks left, the character fires its OnTimebomb trigger and is
/// then sacrificed.
/// </summary>
[SearchWindowPathAttribute("Core")]
public sealed class StatusEffectTimebombState : StatusEffectState
{
    public const string StatusId = "timebomb";

    /// <summary>
    /// Reads the live stack count on the associated character. Only at zero or below does it run
    /// the OnTimebomb trigger, waiting for it to finish before the sacrifice.
    /// </summary>
    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        CharacterState character = inputTriggerParams.associatedCharacter;
        int timebombStacks = character.GetStatusEffectStacks(StatusId);

        if (timebombStacks <= 0)
        {
            yield return coreGameManagers.GetCombatManager().QueueAndRunTrigger(character, CharacterTriggerData.Trigger.OnTimebomb);
            yield return character.Sacrifice(null);
        }
    }
}

/// <summary>
/// Trample: damage beyond what the attacked unit absorbed passes on to the next eligible unit on
/// that unit's team in the same room.
/// </summary>
[SearchWindowPathAttribute("Core")]
public sealed class StatusEffectTrampleState : StatusEffectState
{
    public const string StatusId = "trample";

    public override int GetTriggerOrder()
    {   
        return (int)TriggerOrder.Trample;
    }

    /// <summary>
    /// Passes only when an attacked unit exists, the damage is DirectAttack or Trample, some damage
    /// is left over, and a next target exists. Accepting Trample damage lets trample hits chain
    /// onward through the room. The icon is suppressed for those chained hits, and that flag is
    /// written before the target check.
    /// </summary>
    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        if (inputTriggerParams.attacked == null)
        {
            Log.Warning(LogGroups.Gameplay, "StatusEffectTrampleState.OnTriggered() attacked character should not be null!");
            return false;
        }

        bool isValidDamageType = inputTriggerParams.damageType == Damage.Type.DirectAttack ||
         inputTriggerParams.damageType == Damage.Type.Trample;

        int damageToTrampleOver = GetTrampleDamage(inputTriggerParams);
        if (isValidDamageType && damageToTrampleOver > 0)
        {
            bool isFromDirectAttack = inputTriggerParams.damageType == Damage.Type.DirectAttack;
            outputTriggerParams.supressStatusEffectIcon = !isFromDirectAttack;
            return FindTrampleTarget(inputTriggerParams.attacker, inputTriggerParams.attacked) != null;
        }

        return false;
    }
    /// <summary>
    /// Recomputes the target and the damage, because the room may have changed since TestTrigger.
    /// If no target is found, it exits without dealing damage.
    /// </summary>
    protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        CharacterState target = FindTrampleTarget(inputTriggerParams.attacker, inputTriggerParams.attacked);

        int damageToTrampleOver = GetTrampleDamage(inputTriggerParams);

        if (target == null)
        {
            yield break;
        }

        yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(damageToTrampleOver, target, new CombatManager.ApplyDamageToTargetParameters()
        {
            damageType = Damage.Type.Trample,
            selfTarget = inputTriggerParams.attacker,
            affectedVfx = GetSourceStatusEffectData()?.GetOnAffectedVFX()
        });
    }

    /// <summary>
    /// Overflow is the damage dealt minus the damage the target sustained. Example: damage 10 and
    /// sustained 6 gives 4. When that is 0 but life link prevented some damage, the prevented
    /// amount is used instead. Example: 5 dealt, 5 sustained, 3 prevented gives 3.
    /// </summary>
    private int GetTrampleDamage(InputTriggerParams inputTriggerParams)
    { 
        int damageToTrampleOver = inputTriggerParams.damage - inputTriggerParams.damageSustained;
        if (damageToTrampleOver == 0 && inputTriggerParams.damagePreventedByLifeLink != 0)
        {
            damageToTrampleOver = inputTriggerParams.damagePreventedByLifeLink;
        }
        return damageToTrampleOver;
    }
    /// <summary>
    /// Uses the attacked unit's room if that unit still exists and has a spawn point. Otherwise it
    /// falls back to the attacker's room. With no room it returns null.
    /// </summary>
    public static CharacterState FindTrampleTarget(CharacterState attacker, CharacterState attacked)
    { 
        RoomState roomState = (attacked != null && !attacked.IsDestroyed && attacked.GetSpawnPoint() != null ? attacked.GetSpawnPoint() : attacker?.GetSpawnPoint())?.GetRoomOwner();
        if (roomState == null)
        {
            return null;
        }

        return FindTrampleTarget(roomState, attacked);
    }
    /// <summary>
    /// Collects living and spawning units on the attacked unit's team (Heroes when attacked is
    /// null). It then drops everything up to and including the attacked unit, removes stealthy
    /// units, and returns the first one left. Example: list [A, B, C, D] with B attacked leaves [C,
    /// D], so C is returned unless it is stealthy. If the attacked unit is not in the list, the
    /// whole list stays as candidates.
    /// </summary>
    public static CharacterState FindTrampleTarget(RoomState roomState, CharacterState attacked)
    {
        using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
        {
            roomState.AddCharactersToList(charactersInRoom,
                onTeam: attacked != null ? attacked.GetTeamType() : Team.Type.Heroes,
                allowDead: false,
                allowIsSpawning: true);

            if (attacked != null)
            {
                int backIdx = charactersInRoom.IndexOf(attacked);
                if (backIdx >= 0)
                {
                    charactersInRoom.RemoveRange(0, backIdx + 1);
                }
            }

            if (charactersInRoom.Count > 0)
            {
                // Iterates backwards so that RemoveAt does not shift entries that are still to be
                // checked.
                for (int i = charactersInRoom.Count - 1; i >= 0; i--)
                {
                    if (charactersInRoom[i].HasStealthyStatusEffect())
                    {
                        charactersInRoom.RemoveAt(i);
                    }
                }
            }

            return charactersInRoom.Count > 0 ? charactersInRoom[0] : null;
        }
    }

    /// <summary>
    /// When a trample target exists and the hit unit is no longer alive (or is null), the displayed
    /// damage is cut to what this unit sustained plus what it blocked. The overflow therefore shows
    /// on the next target instead. Otherwise the base behaviour leaves the value unchanged.
    /// </summary>
    public override void ModifyVisualDamage(ref int visualDamage, int damageApplied, int unmodifiedDamage, int damageSustained, int damageBlocked, CharacterState attacker, CharacterState target)
    {
        if (FindTrampleTarget(attacker, target) == null || target?.IsAlive == true)
        {
            base.ModifyVisualDamage(ref visualDamage, damageApplied, unmodifiedDamage, damageSustained, damageBlocked, attacker, target);
            return;
        }

        visualDamage = damageSustained + damageBlocked;
    }
}

/// <summary>
/// Titanskin: reduces incoming non-piercing damage by a fixed amount per stack.
/// </summary>
[SearchWindowPathAttribute("Clan")]
public class StatusEffectTitanskinState : StatusEffectState
{
    public const string StatusId = "titanskin";

    /// <summary>
    /// Does its work during the test by writing the reduced damage, stacks used, soak and visual
    /// damage into the output. The attacked unit must not be null, because its stacks are read
    /// first. Example: 2 stacks, 2 per stack, damage 10 gives count 2, soak 4, damage 6. Example: 5
    /// stacks, 1 per stack, damage 3 gives count 3 and damage 0. It returns true only when the
    /// damage actually changed.
    /// </summary>
    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        int damageSoakStacks = inputTriggerParams.attacked.GetStatusEffectStacks(GetStatusId());
        if (inputTriggerParams.damage == 0)
        {
            return false;
        }

        // Piercing damage ignores titanskin entirely and leaves the output untouched.
        if (DamageHelper.IsPiercingDamage(inputTriggerParams.damageSourceCard, inputTriggerParams.damageSourceRelic, coreGameManagers, null, inputTriggerParams.damageType))
        {
            return false;
        }

        outputTriggerParams.damage = inputTriggerParams.damage;
        outputTriggerParams.count = GetApplicableDamageSoakStacks(damageSoakStacks, outputTriggerParams.damage);
        outputTriggerParams.damage -= DamageSoakValue(outputTriggerParams.count);
        // Clamps at zero, so a soak larger than the damage never produces negative damage.
        outputTriggerParams.damage = Mathf.Max(0, outputTriggerParams.damage);

        outputTriggerParams.titanSkinDamageSoak = inputTriggerParams.damage - outputTriggerParams.damage;

        outputTriggerParams.visualDamage = outputTriggerParams.damage;

        return inputTriggerParams.damage != outputTriggerParams.damage;
    }

    public override int GetEffectMagnitude(int stacks = 1)
    {
        return DamageSoakValue(stacks);
    }

    /// <summary>
    /// The data's paramInt plus a relic bonus for the owner's team. This needs Setup to have
    /// supplied a relic manager and a character.
    /// </summary>
    public override int GetMagnitudePerStack()
    {
        return GetParamInt() + relicManager.GetModifiedStatusMagnitudePerStack(StatusId, GetAssociatedCharacter().GetTeamType());
    }

    private int DamageSoakValue(int stacks)
    {
        return GetMagnitudePerStack() * stacks;
    }

    /// <summary>
    /// Uses at most one stack per point of damage, returning the smaller of the two values.
    /// </summary>
    private int GetApplicableDamageSoakStacks(int stacks, int damage)
    {
        if (damage <= stacks)
        {
            return damage;
        }

        return stacks;
    }
}

/// <summary>
/// Undying: TestTrigger always fails, so it never runs through the trigger path.
/// </summary>
[SearchWindowPathAttribute("Other")]
public sealed class StatusEffectUndyingState : StatusEffectState
{
    public const string StatusId = "undying";
    public const int RevivedFromUndyingSentinel = 1;

    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        return false;
    }
}

/// <summary>
/// TestTrigger always fails, so this status never triggers.
/// </summary>
[SearchWindowPathAttribute("Other")]
public sealed class StatusEffectUnitAbilityAvailableState : StatusEffectState
{
    public const string StatusId = "unit_ability_available";

    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        return false;
    }
}

/// <summary>
/// TestTrigger always fails, so this status never triggers.
/// </summary>
[SearchWindowPathAttribute("Other")]
public sealed class StatusEffectUnitAbilityState : StatusEffectState
{
    public const string StatusId = "unit_ability";

    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        return false;
    }
}

/// <summary>
/// TestTrigger always fails, so this status never triggers.
/// </summary>
[SearchWindowPathAttribute("Other")]
public sealed class StatusEffectUnitGraftedEquipmentState : StatusEffectState
{
    public const string StatusId = "unit_grafted_equipment";

    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        return false;
    }
}
