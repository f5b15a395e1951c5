/*
 * Serializable record of a card trigger's persistence mode, effect names, integer parameter and
 * upgrade parameter.
 */
using UnityEngine;

[System.Serializable]
public sealed class CardTriggerData
{
    public PersistenceMode persistenceMode;
    public string cardTriggerEffect;
    public string buffEffectType;
    public int paramInt;
    public CardUpgradeData paramUpgrade;
}
