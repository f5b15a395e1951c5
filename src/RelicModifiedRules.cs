/*
 * Serializable holder for one flag recording whether tower healing is disabled.
 */
using System;
using UnityEngine;
 
[Serializable]
public sealed class RelicModifiedRules {
    [SerializeField] private bool towerHealingDisabled;
    
    public bool GetTowerHealingDisabled() => towerHealingDisabled;
    public void SetTowerHealingDisabled(bool disabled) => towerHealingDisabled = disabled;
}
