/*
 * Holds designer-tuned scoring tables and turns a completed battle record into a score and into
 * the rows shown in a score breakdown. Per-distance arrays give the base award and the gold
 * multiplier, clamped so any distance maps to an entry. Percentage fields scale that base for
 * health lost, early boss wins and trials. CalculateBattleScore folds everything into one number,
 * while GetBattleScoreEntries emits the same factors as separate absolute or AddPercent rows.
 * Score event lookups go through a dictionary built lazily from the serialized list.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.Serialization;
using LansaLix.Logging;

using static LansaLix.Logging.Log;

[CreateAssetMenu(menuName = "Hades/ScoringData", order = 2404)]
public sealed class ScoringData : ScriptableObject
{
  public const string BATTLE_WON_KEY = "ScoreEvent_NormalBattleNoDamage";
  public const string BATTLE_LOST_KEY = "ScoreEvent_NormalBattleLoss";
  public const string HEALTH_LOST_KEY = "ScoreEvent_HealthLost";
  public const string EARLY_VICTORY_KEY = "ScoreEvent_EarlyVictory";
  public const string TRIAL_ENABLED_KEY = "ScoreEvent_TrialEnabled";
  public const string TURNS_SURVIVED_KEY = "ScoreEvent_TurnsSurvived";
  public const string BOSS_DAMAGE_KEY = "ScoreEvent_BossDamage";
  public const string TOOLTIP_KEY_FORMAT = "{0}_Tooltip";
      
  [SerializeField] private float[] scoresPerLevelCompleted;
  [SerializeField] private float[] scoresPerCoinsPerLevelCompleted;
  [SerializeField] private int maxCoinScore;
  /// <summary>
  /// FormerlySerializedAs keeps values saved under the old field names; Range only limits the
  /// inspector slider.
  /// </summary>
  [SerializeField, FormerlySerializedAs("percentPerTurnBossDefeatEarly"), Range(0.0f, 1.0f)] private float pctPerTurnBossEarlyWin;
  [SerializeField, FormerlySerializedAs("percentIfTrialEnabled"), Range(0.0f, 5.0f)] private float pctTrialEnabled;
  [SerializeField, FormerlySerializedAs("percentLostPerHpInLevel"), Range(0.0f, 1.0f)] private float pctHpLoss;
  [SerializeField, FormerlySerializedAs("maxCapPercentLostPerHpInLevel"), Range(0.0f, 1.0f)] private float maxPctLoss;
  [SerializeField] private List<ScoreEventData> scoreEventData;

  public ScoreEventData GetData(ScoreEvent scoreEvent)
  {
    // Missing events log an error and yield null, so callers must handle null.
    if (ScoreEventDataByScoreEvent.TryGetValue(scoreEvent, out var scoreEventData))
    {
      return scoreEventData;
    }
    LansaLix.Logging.Log.Error(LansaLix.Logging.LogGroups.Gameplay, "No data has been set up for ScoreEvent " + scoreEvent.ToString(), LansaLix.Logging.LogOptions.None);
    return null;
  }
  
  private Dictionary<ScoreEvent, ScoreEventData> _scoreEventDataByScoreEvent;

  private Dictionary<ScoreEvent, ScoreEventData> ScoreEventDataByScoreEvent
  {
    get
    {
      // Built once on first access and never rebuilt, so later edits to the list are not seen; a
      // duplicate scoreEvent makes Add throw.
      if (_scoreEventDataByScoreEvent == null)
      {
        _scoreEventDataByScoreEvent = new Dictionary<ScoreEvent, ScoreEventData>();
        foreach (ScoreEventData data in scoreEventData)
        {
          _scoreEventDataByScoreEvent.Add(data.scoreEvent, data);
        }
      }
      return _scoreEventDataByScoreEvent;
    }
  }

  public float GetScoreForCompletedLevel(int distance)
  {
    // Out-of-range distances use the nearest end, e.g. table [100, 200, 300] returns 300 for
    // distance 7 and 100 for -2; an empty table leaves no valid index and the access throws.
    distance = Mathf.Clamp(distance, 0, scoresPerLevelCompleted.Length - 1);
    return scoresPerLevelCompleted[distance];
  }

  public float GetPercentageScoreFromEarlyVictory(int turnsLasted, int totalTurns)
  {
    // Only unused turns count: totalTurns 10, turnsLasted 7 and rate 0.05 give 3 × 0.05 = 0.15;
    // lasting past totalTurns gives 0.
    return Mathf.Max(totalTurns - turnsLasted, 0) * pctPerTurnBossEarlyWin;
  }

  public int GetScoreLossPerTurn(int battleIndex)
  {
    return Mathf.RoundToInt(GetScoreForCompletedLevel(battleIndex) * pctPerTurnBossEarlyWin);
  }

  public float GetPercentageScoreFromTrial()
  {
    return pctTrialEnabled;
  }

  public float GetGoldScoreMultiplier(int distance)
  {
    distance = Mathf.Clamp(distance, 0, scoresPerCoinsPerLevelCompleted.Length - 1);
    return scoresPerCoinsPerLevelCompleted[distance];
  }

  float GetScoreForGold(int gold, int distance)
  {
    // Rounds half away from zero and then caps: gold 25 with multiplier 0.5 gives 12.5 → 13,
    // reduced to maxCoinScore if that is lower.
    return Mathf.Min((float)Math.Round(gold * GetGoldScoreMultiplier(distance), MidpointRounding.AwayFromZero), maxCoinScore);
  }

  public float GetCurrencyScoreMultiplier(MerchantData.Currency currency, int distance)
  {
    // Only gold is scored; every other currency yields 0.
    switch(currency)
    {
      case MerchantData.Currency.Gold:
        return GetGoldScoreMultiplier(distance);
      default:
        return 0;
    }
  }

  public float GetScoreForCurrency(MerchantData.Currency currency, int amount, int distance)
  {
    switch(currency)
    {
      case MerchantData.Currency.Gold:
        return GetScoreForGold(amount, distance);
      default:
        return 0;
    }
  }
  
  float GetPercentageScoreLostFromHp(int healthLost)
  {
    healthLost = Mathf.Max(0, healthLost);
    // Negative losses count as zero; 3 HP at 0.1 each is 0.3, which is then capped at maxPctLoss,
    // e.g. 0.25.
    return Mathf.Min(healthLost * pctHpLoss, maxPctLoss);
  }

  public int GetScoreLostFromHp(float baseScore, int healthLost)
  {
    float pctScoreLost = GetPercentageScoreLostFromHp(healthLost);
    // Mathf.RoundToInt sends .5 to the even integer, unlike the away-from-zero rounding used for
    // gold.
    return Mathf.RoundToInt(baseScore * pctScoreLost);
  }
  
  public int GetScoreLossPerHp(int battleIndex)
  {
    float baseScore = GetScoreForCompletedLevel(battleIndex);
    return GetScoreLostFromHp(baseScore, 1);
  }
  
  public float CalculateBattleScore(CompletedBattleRecord battleRecord)
  {
    float baseScore = GetScoreForCompletedLevel(battleRecord.battleIndex);
    float battleScore = baseScore;

    // Win example: base 200, with 3 HP lost at 0.1 each capped at 0.25, removes 50; an
    // early-victory 0.15 adds 30, giving 180.
    if(battleRecord.WonBattle())
    {
      battleScore -= GetScoreLostFromHp(baseScore, battleRecord.healthLost);
      float victoryScorePct = GetPercentageScoreFromEarlyVictory(battleRecord.turnsLasted, battleRecord.totalTurns);
      if(!Mathf.Approximately(victoryScorePct, 0.0f))
      {
        float victoryScorePerBattle = Mathf.RoundToInt(baseScore * victoryScorePct);
        battleScore += victoryScorePerBattle;
      }
    }
    else
    {
      // A loss replaces the base with half of maxPctLoss of it, then adds that reduced base scaled
      // by the share of boss HP removed; bossHPRemaining is treated as a 0–1 fraction. Base 200
      // with maxPctLoss 0.25 gives 25, and 0.4 HP left adds round(15) = 15, so 40.
      baseScore = Mathf.RoundToInt(baseScore*maxPctLoss / 2.0f);
      battleScore = baseScore;
      float percentageBossHPRemaining = battleRecord.bossHPRemaining;
      int scoreFromNotDoingDamageToBoss = Mathf.RoundToInt(baseScore*(1.0f - percentageBossHPRemaining));
      battleScore += scoreFromNotDoingDamageToBoss;
    }
      
    // pctTrialEnabled is a multiplier, so subtracting 1 gives the bonus: 1.5 adds half of
    // baseScore, and a value below 1 subtracts. The lost case uses the reduced base, e.g. round(25
    // × 0.5) = 12 with even rounding, giving 52.
    float trialScorePct = (battleRecord.WasTrialEnabled()) ? GetPercentageScoreFromTrial() - 1.0f : 0.0f;
    battleScore += Mathf.RoundToInt(baseScore * trialScorePct);
    
    return battleScore;
  }

    public List<ScoreEntryUI.Data> GetBattleScoreEntries(CompletedBattleRecord battleRecord)
    {
      List<ScoreEntryUI.Data> battleScoreEntries = new List<ScoreEntryUI.Data>();
      // Records without a score event produce an empty list.
      if (battleRecord.HasScoreEvent())
      {
        ScoreEventData scoreEvent = GetData(battleRecord.scoreEvent);
        int baseScore = Mathf.RoundToInt(GetScoreForCompletedLevel(battleRecord.battleIndex));
        if(battleRecord.WonBattle())
        {
          battleScoreEntries.Add(new ScoreEntryUI.Data() { textContent = BATTLE_WON_KEY.Localize(), score = baseScore });
      
          if(battleRecord.healthLost > 0)
          {
            float pctScoreLost = GetPercentageScoreLostFromHp(battleRecord.healthLost);
            // Percent rows carry a fraction with AddPercent rather than a point value; this one is
            // negative because health loss lowers the score.
            battleScoreEntries.Add(new ScoreEntryUI.Data()
            {
              textContent = HEALTH_LOST_KEY.Localize(new LocalizedInteger(battleRecord.healthLost)),
              score = -pctScoreLost,
              function = ScoreModifierData.Function.AddPercent,
              tooltipKey = string.Format(TOOLTIP_KEY_FORMAT, HEALTH_LOST_KEY)
            });
          }
      
          float victoryScorePct = GetPercentageScoreFromEarlyVictory(battleRecord.turnsLasted, battleRecord.totalTurns);
          if(!Mathf.Approximately(victoryScorePct, 0.0f))
          {
            battleScoreEntries.Add(new ScoreEntryUI.Data()
            {
              textContent = string.Format(EARLY_VICTORY_KEY.Localize(), battleRecord.totalTurns - battleRecord.turnsLasted),
              score = victoryScorePct,
              function = ScoreModifierData.Function.AddPercent,
              tooltipKey = string.Format(TOOLTIP_KEY_FORMAT, EARLY_VICTORY_KEY)
            });
          }
        }
        else
        {
          baseScore = Mathf.RoundToInt(baseScore*maxPctLoss / 2.0f); //cut down on the base award for losing
          battleScoreEntries.Add(new ScoreEntryUI.Data() { textContent = BATTLE_LOST_KEY.Localize(), score = baseScore });
          
          float percentageBossHPRemaining = battleRecord.bossHPRemaining;
          int bossDamageScore = Mathf.RoundToInt(baseScore*(1.0f - percentageBossHPRemaining));
          // The row text gets the damage dealt as a whole percent, e.g. 0.4 HP remaining shows 60.
          battleScoreEntries.Add(new ScoreEntryUI.Data() { textContent = string.Format(BOSS_DAMAGE_KEY.Localize(), Mathf.RoundToInt((1.0f - percentageBossHPRemaining) * 100)), score = bossDamageScore });
          baseScore += bossDamageScore;
        }

        if(battleRecord.WasTrialEnabled())
        {
          float trialScorePct = GetPercentageScoreFromTrial() - 1.0f;
          battleScoreEntries.Add(new ScoreEntryUI.Data() {
            textContent = TRIAL_ENABLED_KEY.Localize(),
            score = trialScorePct,
            function = ScoreModifierData.Function.AddPercent,
            tooltipKey = string.Format(TOOLTIP_KEY_FORMAT, TRIAL_ENABLED_KEY)
          });
        }
      }
      
      return battleScoreEntries;
    }
    
    public List<ScoreModifierData> GetScoreModifiers(int gold, int distance)
    {
      // Gold is the only modifier, added as flat points.
      return new List<ScoreModifierData>
      {
        GetGoldScoreModifier(gold, distance)
      };
    }

    public ScoreModifierData GetGoldScoreModifier(int gold, int distance)
    {
      return new ScoreModifierData
      {
        scoreValue = GetScoreForGold(gold, distance),
        function = ScoreModifierData.Function.Add
      };
    }

    public static string GetScoreEventKey(ScoreEventData scoreEventData)
    {
      return scoreEventData.isVictoryEvent ? BATTLE_WON_KEY : BATTLE_LOST_KEY;
    }
    
    public static ScoreEvent GetScoreEvent(ScenarioDifficulty difficulty, bool lostAnyHealth)
    {
      // Every difficulty other than Hard and Boss falls to the default normal variants, so NONE is
      // never returned.
      ScoreEvent variant = ScoreEvent.NONE;
      switch(difficulty)
      {
        default:
          variant = lostAnyHealth ? ScoreEvent.NormalBattleWithDamage : ScoreEvent.NormalBattleNoDamage;
          break;
        
        case ScenarioDifficulty.Hard:
          variant = lostAnyHealth ? ScoreEvent.HardBattleWithDamage : ScoreEvent.HardBattleNoDamage;
          break;
        
        case ScenarioDifficulty.Boss:
          variant = lostAnyHealth ? ScoreEvent.BossBattleWithDamage : ScoreEvent.BossBattleNoDamage;
          break;
      }

      return variant;
    }
}
