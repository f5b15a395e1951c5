/*
 * Runtime form of one CardTriggerData entry. Setup copies the persistence mode and parameters,
 * then resolves the stored type names into a live trigger effect instance and a buff effect type.
 */
using System;
using LansaLix;

public sealed class CardTriggerState {
	PersistenceMode persistenceMode;

	ICardTriggerEffect cardTriggerEffect;

	Type buffEffectType;

	int paramInt;

	CardUpgradeData paramUpgrade;

	public void Setup(CardTriggerData triggerData) {
		persistenceMode = triggerData.persistenceMode;
		Type type = TypeNameCache.GetType(triggerData.cardTriggerEffect);
		// The resolved type needs a parameterless constructor, and the cast throws if that type
		// does not implement ICardTriggerEffect.
		cardTriggerEffect = (ICardTriggerEffect)Activator.CreateInstance(type);
		buffEffectType = TypeNameCache.GetType(triggerData.buffEffectType);
		paramInt = triggerData.paramInt;
		paramUpgrade = triggerData.paramUpgrade;
	}

	public PersistenceMode GetPersistenceMode() {
		return persistenceMode;
	}

	public ICardTriggerEffect GetCardTriggerEffect() {
		return cardTriggerEffect;
	}

	public Type GetBuffEffectType() {
		return buffEffectType;
	}

	public int GetParamInt() {
		return paramInt;
	}

	public CardUpgradeData GetParamUpgrade() {
		return paramUpgrade;
	}
}
