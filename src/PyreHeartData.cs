/*
 * Holds the serialized settings of one pyre heart and hands them out through read-only getters:
 * base stats, per-level upgrade values, colors, sprites, VFX prefabs, a text key, artifact data
 * and unlock rules. Only the upgrade arrays are indexed, and their Try methods check bounds
 * instead of throwing.
 */
using System;
using UnityEngine;


[Serializable]
public sealed class PyreHeartData
{
    // Base values
    [SerializeField] private int startingHP = 80;
   
    [SerializeField] private int attack = 20;

    // Upgrade Levels
    [SerializeField] private int[] upgradeHP = new int[0];
    /// <summary>
    /// Both upgrade arrays start empty, so both Try getters report false for every index until
    /// entries are set on the asset.
    /// </summary>
    [SerializeField] private int[] upgradeAttack = new int[0];

    [SerializeField] private Color bodyColor = Color.white;

    [SerializeField] [LocalizedTextKeyAttribute(false, true)] private string activatedKey = "";
    
    [SerializeField] private PyreArtifactData pyreArtifact;

    [SerializeField] private Sprite icon;
    [SerializeField] private Sprite iconWin;
    [SerializeField] private Sprite iconBossWin;
    [SerializeField] private Sprite iconDefeat;
    
    [Tooltip("The VFX that plays behind the pyre icon in the center of the screen when the pyre is activated.")]
    [SerializeField] private GameObject vfxActivatedPopupPrefab;
    
    [Tooltip("The VFX that plays on the HUD pyre in the upper-left corner of the screen when the pyre is activated.")]
    [SerializeField] private GameObject vfxActivatedHudPrefab;
    

    [SerializeField] private UnlockCriteria unlockData = new UnlockCriteria();
    
    public int GetStartingHP()
    {
        return startingHP;
    }
    
    public int GetAttack()
    {
        return attack;
    }

    public bool TryGetUpgradeHP(int index, out int value)
    {
        // An index is valid only from 0 to length minus one. Any other index gives value 0 and
        // returns false. For example, with three entries, index 2 returns that entry and true,
        // while index 3 or -1 returns 0 and false.
        var isValidIndex = (index >= 0) && (index < upgradeHP.Length);
        value = isValidIndex ? upgradeHP[index] : 0;
        return isValidIndex;
    }
    
    public bool TryGetUpgradeAttack(int index, out int value)
    {
        // Uses the same bounds rule as TryGetUpgradeHP, applied to the attack upgrade array.
        var isValidIndex = (index >= 0) && (index < upgradeAttack.Length);
        value = isValidIndex ? upgradeAttack[index] : 0;
        return isValidIndex;
    }

    public PyreArtifactData GetPyreArtifact() => pyreArtifact;
    
    public Sprite GetHudSprite() => icon;

    public Sprite GetWinSprite() => iconWin;
    
    public Sprite GetBossWinSprite() => iconBossWin;
    
    public Sprite GetDefeatSprite() => iconDefeat;

    public Color GetBodyColor()
    {
        return bodyColor;
    }

    public string GetActivatedKey()
    {
        return activatedKey;
    }
    
    public GameObject GetVfxActivatedPopupPrefab() => vfxActivatedPopupPrefab;


    public GameObject GetVfxActivatedHudPrefab() => vfxActivatedHudPrefab;
    
    public UnlockCriteria GetUnlockData() => unlockData;
}
