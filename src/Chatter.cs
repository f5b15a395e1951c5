/*
 * Decides whether and when a character speaks a line of combat chatter, and hands the chosen text
 * to a pooled speech-bubble component. Character events arrive through the notification methods
 * and pass through DoExpression, which applies the global, speed, preview and cooldown gates plus
 * a coin flip. Attacking and trigger lines display at once, while added, slayed and idle lines go
 * into a shared queue. A coroutine drains that queue once no new entry has arrived for 0.2
 * seconds, shows the one top-priority entry and drops the rest. During the monster-turn phase a
 * second coroutine queues idle lines for random characters in the selected room. The pool is built
 * in Start, so bubbles can only be fetched after Start has run.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public class Chatter : MonoBehaviour, ICharacterNotifications
{
    /// <summary>
    /// Global switch read by both GetChatterAllowed and QueueChatter; when false, no gameplay
    /// chatter is queued or shown (CheatDoExpression does not check it).
    /// </summary>
    public static bool ChatterEnabled = true;

    /// <summary>
    /// While true, gameplay chatter is suppressed exactly as if ChatterEnabled were false.
    /// </summary>
    public bool ChatterCheatIsSequencing;

    [SerializeField]
    private GameObject expressionExampleObject;

    [SerializeField]
    private DefaultChatterData[] defaultData;

    [SerializeField]
    private CombatManager combatManager;

    [SerializeField]
    private RoomManager roomManager;

    /// <summary>
    /// Pending lines waiting for the quiet period; the drain coroutine is started only when an add
    /// makes the count exactly 1.
    /// </summary>
    private List<ChatterQueueData> chatterQueue = new List<ChatterQueueData>();

    /// <summary>
    /// Time.time at which each expression type was last shown. A type that was never shown reads as
    /// 0, so its first cooldown check compares against game start.
    /// </summary>
    private Dictionary<ChatterExpressionType, float> expressionTypeTimes = new Dictionary<ChatterExpressionType, float>();

    /// <summary>
    /// Refreshed on every successful queue. The drain waits for 0.2 s of quiet after it, and idle
    /// chatter waits battleChatterIdleTime after it.
    /// </summary>
    private float timeLastChatterQueued;

    /// <summary>
    /// Cooldown in seconds for CharacterAdded lines; every type other than Added and Attacking has
    /// a cooldown of 0.
    /// </summary>
    private float characterAddedTimeRestriction = 3f;

    private float characterAttackingTimeRestriction = 3f;

    private bool poolInitialized;

    private ObjectPoolPrefabs<ChatterExpression> expressionsPool;

    private Transform poolContainer;

    /// <summary>
    /// Reused buffer for idle picks, cleared before each fill.
    /// </summary>
    private List<CharacterState> roomCharacters = new List<CharacterState>();

    /// <summary>
    /// Kept so the idle loop can be stopped when the phase leaves MonsterTurn.
    /// </summary>
    private Coroutine idleChatterCoroutine;

    private void Start()
    {
        if (!poolInitialized)
        {
            InitPool();
        }
        combatManager.combatPhaseSignal.AddListener(HandleCombatPhaseChange);
    }

    private void OnDestroy()
    {
        combatManager.combatPhaseSignal.RemoveListener(HandleCombatPhaseChange);
        combatManager = null;
    }

    /// <summary>
    /// Each step is skipped when its object already exists, so repeated calls create neither a
    /// second container nor a second pool. Pooled instances are built from the example object's
    /// ChatterExpression.
    /// </summary>
    private void InitPool()
    {
        if (poolContainer == null)
        {
            poolContainer = new GameObject().transform;
            poolContainer.gameObject.name = "ChatterPool";
        }
        if (expressionsPool == null)
        {
            expressionsPool = new ObjectPoolPrefabs<ChatterExpression>(expressionExampleObject.GetComponent<ChatterExpression>(), poolContainer, 6u, 3u, 0u, true);
        }
    }

    private ChatterExpression GetFreeExpression()
    {
        return expressionsPool.Retrieve();
    }

    /// <summary>
    /// Reset runs first so the character listener and running tweens are gone before the instance
    /// is reused.
    /// </summary>
    public void ReleaseExpression(ChatterExpression chatterExpression)
    {
        chatterExpression.Reset();
        expressionsPool.Release(chatterExpression);
    }

    /// <summary>
    /// Example: an Attacking line that was never shown, checked at Time.time 10 with a 3 s
    /// cooldown, gives 10 - 0 &gt; 3, so the gate passes.
    /// </summary>
    private float GetLastExpressionTime(ChatterExpressionType expressionType)
    {
        if (expressionTypeTimes.ContainsKey(expressionType))
        {
            return expressionTypeTimes[expressionType];
        }
        return 0f;
    }

    private float GetExpressionTimeRestriction(ChatterExpressionType expressionType)
    {
        switch (expressionType)
        {
        case ChatterExpressionType.CharacterAdded:
            return characterAddedTimeRestriction;
        case ChatterExpressionType.CharacterAttacking:
            return characterAttackingTimeRestriction;
        default:
            return 0f;
        }
    }

    private bool GetChatterAllowed(ChatterExpressionType expressionType, CharacterState character)
    {
        if (!ChatterEnabled || ChatterCheatIsSequencing)
        {
            return false;
        }
        if (character.PreviewMode || character.IsDestroyed)
        {
            return false;
        }
        if (character.IsPyreHeart())
        {
            return false;
        }
        if (PopupNotificationManagerBase.ArePopupsSilencedForTFBDeath())
        {
            return false;
        }
        SaveManager saveManager = character.GetSaveManager();
        if (saveManager != null)
        {
            if (saveManager.GetActiveGameSpeed() == SaveManager.GameSpeed.SuperUltra)
            {
                return false;
            }
            if (saveManager.PreviewMode)
            {
                return false;
            }
        }
        float lastExpressionTime = GetLastExpressionTime(expressionType);
        // Strict comparison: at exactly the cooldown length the gate still fails.
        bool timeGatePassed = Time.time - lastExpressionTime > GetExpressionTimeRestriction(expressionType);
        // Roughly half of otherwise eligible lines are dropped; the draw uses the Chatter RNG
        // stream.
        bool coinFlipPassed = RandomManager.Range(0f, 1f, RngId.Chatter) > 0.5f;
        bool championAdded = character.IsChampion() && expressionType == ChatterExpressionType.CharacterAdded;
        bool relentlessAdded = character.HasStatusEffect("relentless") && expressionType == ChatterExpressionType.CharacterAdded;
        // Only the character's own data counts here, so a character that relies on team defaults
        // passes only through the champion or relentless Added cases.
        bool hasChatterData = character.GetCharacterChatterData() != null && character.GetCharacterChatterData().HasChatterData(expressionType);
        return (timeGatePassed && hasChatterData && coinFlipPassed) || championAdded || relentlessAdded;
    }

    /// <summary>
    /// Skips every gate and the queue and shows the given text at once with no delay. It still
    /// stamps the cooldown time for the type. Empty text yields false and a null bubble.
    /// </summary>
    public bool CheatDoExpression(string translatedText, ChatterExpressionType expressionType, CharacterState character, out ChatterExpression chatterExpression, CharacterTriggerData.Trigger trigger = CharacterTriggerData.Trigger.OnDeath)
    {
        character.GetCharacterChatterData().CheatGetAllChatterExpressionData();
        if (translatedText.Length > 0)
        {
            chatterExpression = GetFreeExpression();
            chatterExpression.Express(this, expressionType, character, 0f, translatedText);
            expressionTypeTimes[expressionType] = Time.time;
            return true;
        }
        chatterExpression = null;
        return false;
    }

    /// <summary>
    /// Attacking and trigger lines show immediately with zero delay. Other types are queued, so a
    /// burst of events collapses into a single bubble.
    /// </summary>
    private void DoExpression(ChatterExpressionType expressionType, CharacterState character, CharacterTriggerData.Trigger trigger = CharacterTriggerData.Trigger.OnDeath)
    {
        if (GetChatterAllowed(expressionType, character))
        {
            if (expressionType == ChatterExpressionType.CharacterAttacking || expressionType == ChatterExpressionType.CharacterTrigger)
            {
                DisplayChatter(expressionType, character, 0f, trigger);
            }
            else
            {
                QueueChatter(expressionType, character);
            }
        }
    }

    private void QueueChatter(ChatterExpressionType expressionType, CharacterState character)
    {
        // The global gates are repeated here because the idle loop calls this method directly. A
        // line is also skipped at instant speed, and when the character has neither its own data
        // nor a default for its team.
        if (ChatterEnabled && !ChatterCheatIsSequencing && !character.IsPlayingAtInstantSpeed() && !(character.GetCharacterChatterData() == null && GetDefaultChatterData(character.GetTeamType()) == null))
        {
            chatterQueue.Add(new ChatterQueueData(expressionType, character));
            // Only the add that makes the list non-empty starts the drain; later adds join the
            // same drain.
            if (chatterQueue.Count == 1)
            {
                StartCoroutine(ProcessQueuedChatter());
            }
            timeLastChatterQueued = Time.time;
        }
    }

    /// <summary>
    /// Polls every 0.1 s through CoreUtil. Once 0.2 s pass without a new entry, it shows one winner
    /// with a 0.25 s delay and empties the queue, which ends the loop. Example: three characters
    /// added in the same frame produce one bubble.
    /// </summary>
    private IEnumerator ProcessQueuedChatter()
    {
        while (chatterQueue.Count > 0)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(0.1f);
            if (Time.time - timeLastChatterQueued > 0.2f)
            {
                ChatterQueueData topPriorityChatterFromQueue = GetTopPriorityChatterFromQueue();
                if (topPriorityChatterFromQueue != null)
                {
                    DisplayChatter(topPriorityChatterFromQueue.type, topPriorityChatterFromQueue.character, 0.25f);
                }
                // Cleared even when no winner was found (every entry destroyed), so the loop still
                // ends.
                chatterQueue.Clear();
            }
        }
    }

    /// <summary>
    /// Runs until stopped. Each 0.1 s tick acts only when the queue is empty and
    /// battleChatterIdleTime has passed since the last queue. QueueChatter refreshes that time, so
    /// the next idle line needs another full wait.
    /// </summary>
    private IEnumerator ProcessIdleChatter()
    {
        while (true)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(0.1f);
            if (chatterQueue.Count != 0 || !(Time.time - timeLastChatterQueued > combatManager.GetBalanceData().GetAnimationTimingData().battleChatterIdleTime))
            {
                continue;
            }
            RoomState room = roomManager.GetRoom(roomManager.GetSelectedRoom());
            roomCharacters.Clear();
            room.AddCharactersToList(roomCharacters, Team.Type.Heroes | Team.Type.Monsters, false, true);
            // A tick is skipped when the room has no characters or when the first character listed
            // is in preview mode.
            if (roomCharacters.Count <= 0 || roomCharacters[0].PreviewMode)
            {
                continue;
            }
            CharacterState characterState = roomCharacters[RandomManager.Range(0, roomCharacters.Count, RngId.Chatter)];
            // An idle line needs idle expressions from either the character's own data or its team
            // default. A character with no idle lines of its own is skipped only when the team
            // default also lacks them.
            if (characterState.GetCharacterChatterData() == null || !characterState.GetCharacterChatterData().HasIdleExpressions())
            {
                if (GetDefaultChatterData(characterState.GetTeamType()) == null || !GetDefaultChatterData(characterState.GetTeamType()).HasIdleExpressions())
                {
                    continue;
                }
            }
            QueueChatter(ChatterExpressionType.CharacterIdle, characterState);
        }
    }

    private void HandleCombatPhaseChange(CombatManager.Phase phase)
    {
        // Entering MonsterTurn starts the idle loop; any other phase stops it if it is running.
        if (phase == CombatManager.Phase.MonsterTurn)
        {
            idleChatterCoroutine = StartCoroutine(ProcessIdleChatter());
        }
        else if (phase != CombatManager.Phase.MonsterTurn && idleChatterCoroutine != null)
        {
            StopCoroutine(idleChatterCoroutine);
            idleChatterCoroutine = null;
        }
    }

    /// <summary>
    /// Priority order is the first living champion, then the first living relentless Added entry,
    /// then the first living entry. Destroyed characters are skipped, and the result is null when
    /// every entry is destroyed. Example: [A added, B champion idle] gives B.
    /// </summary>
    private ChatterQueueData GetTopPriorityChatterFromQueue()
    {
        ChatterQueueData championChatter = null;
        ChatterQueueData relentlessChatter = null;
        ChatterQueueData firstChatter = null;
        for (int i = 0; i < chatterQueue.Count; i++)
        {
            ChatterQueueData queuedChatter = chatterQueue[i];
            CharacterState character = queuedChatter.character;
            if (!character.IsDestroyed)
            {
                if (championChatter == null && character.IsChampion())
                {
                    championChatter = queuedChatter;
                }
                if (relentlessChatter == null && queuedChatter.type == ChatterExpressionType.CharacterAdded && character.HasStatusEffect("relentless"))
                {
                    relentlessChatter = queuedChatter;
                }
                if (firstChatter == null)
                {
                    firstChatter = queuedChatter;
                }
            }
        }
        ChatterQueueData result = championChatter;
        if (result == null)
        {
            result = relentlessChatter;
        }
        if (result == null)
        {
            result = firstChatter;
        }
        return result;
    }

    /// <summary>
    /// Nothing is shown at instant speed. Empty text also shows nothing and leaves the cooldown
    /// time unchanged.
    /// </summary>
    private void DisplayChatter(ChatterExpressionType expressionType, CharacterState character, float delay = 0.25f, CharacterTriggerData.Trigger trigger = CharacterTriggerData.Trigger.OnDeath)
    {
        if (!character.IsPlayingAtInstantSpeed())
        {
            string text = Translate(expressionType, character.GetTeamType(), character.GetCharacterChatterData(), trigger);
            if (text.Length > 0)
            {
                ChatterExpression freeExpression = GetFreeExpression();
                freeExpression.Express(this, expressionType, character, delay, text);
                expressionTypeTimes[expressionType] = Time.time;
            }
        }
    }

    /// <summary>
    /// The team default is used only when the character has no data of its own. An unknown type, or
    /// no data at all, gives an empty string, which callers treat as nothing to say.
    /// </summary>
    private string Translate(ChatterExpressionType expressionType, Team.Type teamType, CharacterChatterData characterChatterData, CharacterTriggerData.Trigger trigger = CharacterTriggerData.Trigger.OnDeath)
    {
        if (characterChatterData == null)
        {
            characterChatterData = GetDefaultChatterData(teamType);
        }
        if (characterChatterData != null)
        {
            switch (expressionType)
            {
            case ChatterExpressionType.CharacterAdded:
                return characterChatterData.GetCharacterAddedExpression();
            case ChatterExpressionType.CharacterAttacking:
                return characterChatterData.GetCharacterAttackingExpression();
            case ChatterExpressionType.CharacterSlayed:
                return characterChatterData.GetCharacterSlayedExpression();
            case ChatterExpressionType.CharacterIdle:
                return characterChatterData.GetCharacterIdleExpression();
            case ChatterExpressionType.CharacterTrigger:
                return characterChatterData.GetCharacterTriggerExpression(trigger);
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// The notification handlers finish at once; the coroutine form only satisfies the interface.
    /// </summary>
    public IEnumerator CharacterAdded(CharacterState character, CardState fromCard)
    {
        DoExpression(ChatterExpressionType.CharacterAdded, character);
        yield break;
    }

    public IEnumerator CharacterRemoved(CharacterState character, SpawnPoint usedPoint)
    {
        ClearCharacterChatter(character);
        yield break;
    }

    public void CharacterSpawnPointChanged(CharacterState character, SpawnPoint prev, SpawnPoint current)
    {
    }

    /// <summary>
    /// Walks backwards so that RemoveAt does not shift unvisited entries; matches by reference.
    /// </summary>
    public void ClearCharacterChatter(CharacterState character)
    {
        for (int num = chatterQueue.Count - 1; num >= 0; num--)
        {
            if (chatterQueue[num].character == character)
            {
                chatterQueue.RemoveAt(num);
            }
        }
    }

    public IEnumerator NoMoreHeroes()
    {
        yield break;
    }

    public void CharacterStatusEffectApplied(CharacterState character, StatusEffectState statusEffect, bool spawnEffect)
    {
    }

    public void CharacterAttacking(CharacterState character)
    {
        DoExpression(ChatterExpressionType.CharacterAttacking, character);
    }

    public void CharacterSlayed(CharacterState character)
    {
        DoExpression(ChatterExpressionType.CharacterSlayed, character);
    }

    public void CharacterTrigger(CharacterState character, CharacterTriggerData.Trigger trigger)
    {
        DoExpression(ChatterExpressionType.CharacterTrigger, character, trigger);
    }

    /// <summary>
    /// The first entry for the team wins; the result is null when no entry matches.
    /// </summary>
    private CharacterChatterData GetDefaultChatterData(Team.Type team)
    {
        for (int i = 0; i < defaultData.Length; i++)
        {
            if (defaultData[i].team == team)
            {
                return defaultData[i].chatterData;
            }
        }
        return null;
    }
}
