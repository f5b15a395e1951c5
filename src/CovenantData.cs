/*
 * Serialized covenant definition built on relic data. It holds an unlock threshold, a slice
 * sprite, a text color, an ascension level, an alternate description key and a string that refers
 * to another covenant. Notifications are switched off for covenants.
 */
using UnityEngine;

public sealed class CovenantData : RelicData
{
    [SerializeField, Tooltip("They must have won a run with this many covenants in order to unlock this one. 0 is unlocked when they first win a run.")] private int unlockLevel;
    [SerializeField] private Sprite sliceSprite;
    [SerializeField] private Color textColor = Color.white;
    /// <summary>
    /// The Inspector limits this to 0–10. Only values above 0 make IsAscension true, and the
    /// covenant tooltip list leaves out covenants at 0.
    /// </summary>
    [SerializeField, Range(0, 10)] private int ascensionLevel;

    [SerializeField] private string hellforgedDescriptionKey;

    /// <summary>
    /// Holds a string reference to another CovenantData asset, entered through the
    /// ScriptableObjectToGuid attribute.
    /// </summary>
    [SerializeField, ScriptableObjectToGuid(typeof(CovenantData))] private string disablesCovenant;

    public int GetUnlockLevel() => unlockLevel;

    public Sprite GetSliceSprite() => sliceSprite;

    public Color GetTextColor() => textColor;
    public bool IsAscension => ascensionLevel > 0;
    public int AscensionLevel => ascensionLevel;
    public string HellforgedDescriptionKey => hellforgedDescriptionKey;
    public string DisablesCovenant => disablesCovenant;
    public override bool CanShowNotifications => false;
}
