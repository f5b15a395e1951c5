/*
 * Builds a trigger-count relic effect straight from JSON data, with no run or owner behind it, and
 * checks which trigger and team pairs it claims to modify. A relic naming one trigger matches only
 * that pair, while one with the boolean flag set matches every trigger for both teams tried.
 */
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class RelicTriggerCountTests
    {
        [Fact]
        public void TriggerCountRelicModifiesOnlyItsTriggerForItsTeam()
        {
            var data = JsonUtility.FromJson<RelicEffectData>(
                "{\"paramTrigger\":18,\"paramInt\":1,\"paramSourceTeam\":1,\"effectConditions\":[]}");
            var effect = new RelicEffectModifyTriggerCount();
            effect.Initialize(null, null, data);

            // The expected pair is checked against two near misses, one changing only the team and
            // one only the trigger, so a failure in either filter shows up.
            Assert.True(effect.HasTriggerCountModifier(CharacterTriggerData.Trigger.OnAnyUnitDeathOnFloor, Team.Type.Heroes));
            Assert.False(effect.HasTriggerCountModifier(CharacterTriggerData.Trigger.OnAnyUnitDeathOnFloor, Team.Type.Monsters));
            Assert.False(effect.HasTriggerCountModifier(CharacterTriggerData.Trigger.OnDeath, Team.Type.Heroes));
        }

        [Fact]
        public void AllTriggersRelicModifiesEveryTrigger()
        {
            var data = JsonUtility.FromJson<RelicEffectData>(
                "{\"paramTrigger\":0,\"paramInt\":1,\"paramBool\":true,\"paramSourceTeam\":3,\"effectConditions\":[]}");
            var effect = new RelicEffectModifyTriggerCount();
            effect.Initialize(null, null, data);

            Assert.True(effect.HasTriggerCountModifier(CharacterTriggerData.Trigger.OnSpawn, Team.Type.Monsters));
            Assert.True(effect.HasTriggerCountModifier(CharacterTriggerData.Trigger.OnKill, Team.Type.Heroes));
        }
    }
}
