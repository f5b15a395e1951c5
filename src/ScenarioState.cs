/*
 * Holds the settings for one scenario run, taken from ScenarioData and SaveManager. The
 * constructor copies the spawn pattern and starting energy, and when a pattern exists it resets it
 * and assigns treasure units. Start then collects hero blessings from enemy relics, the trial sin
 * and the endless scaling sins. It gives the pattern and blessings to HeroManager and adds the
 * starting energy. The constructor must run before Start. Start never clears heroBlessings, so
 * calling it twice appends the same blessings again.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class ScenarioState {

    [SerializeField] private List<RelicData> heroBlessings;
    [SerializeField] private SpawnPatternData spawnPattern;
    [SerializeField] private int startingEnergy;

    public ScenarioState(ScenarioData data, SaveManager saveManager) {
        this.heroBlessings = new List<RelicData>();
        this.spawnPattern = data.GetSpawnPattern();
        startingEnergy = data.GetStartingEnergy();

        // With no spawn pattern, no reset or treasure assignment happens, and Start later passes
        // null to HeroManager.SetSpawnPattern.
        if (this.spawnPattern != null) {
            spawnPattern.ResetState();
            SetSpecialCharacters(data, saveManager);
        }
    }

    private void SetSpecialCharacters(ScenarioData data, SaveManager saveManager) {
        // The roll uses the Spawning RNG stream and is then passed through the save manager, whose
        // returned value becomes the final treasure count.
        int count = RandomManager.Range(data.GetMinTreasureUnits(), data.GetMaxTreasureUnits(), RngId.Spawning);
        count = saveManager.GetNumberTreasureUnitSpawns(count);
        spawnPattern.SetSpecialCharacters(SpawnPatternData.SpecialCharacterType.Treasure, data.GetTreasureCharacterPool(), count);
    }

    public void Start(ScenarioData data, HeroManager heroManager, PlayerManager playerManager, SaveManager saveManager) {
        heroBlessings.AddRange(data.GetEnemyRelicData(saveManager.IsTitanTrialEnabled()));

        // The trial sin is added only when trials are enabled and a sin exists, while endless
        // scaling sins are checked regardless of the trial setting.
        if (saveManager.GetTrialEnabled()) {
            RelicData trialData = saveManager.GetTrialSin();
            if(trialData != null) {
                heroBlessings.Add(trialData);
            }
        }
        RelicData relicData = saveManager.GetEndlessScalingSins();
        if (relicData != null) {
            heroBlessings.Add(relicData);
        }

        heroManager.SetSpawnPattern(spawnPattern);
        heroManager.SetHeroBlessings(heroBlessings.ToArray());

        playerManager.AddEnergy(startingEnergy, false);
    }
}
