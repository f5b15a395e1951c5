/*
 * Manages the visual feedback for targeting a room: three particle-system room highlights, a
 * keyboard highlight for viewing characters, and a sprite preview of a character about to be
 * spawned. ShowRoomHighlight enables the single particle system matching a TargetType and caches
 * that type, so repeat calls do nothing until the type changes or HideAllHighlights resets it. The
 * keyboard room-target transforms are read by RoomTargetValidator, which turns each into a
 * selectable target.
 */
using UnityEngine;

public sealed class RoomTargetingUI : MonoBehaviour
{
    public enum TargetType
    {
        None,
        Highlighted,
        Valid,
        Invalid,
    }

    [SerializeField] private ParticleSystem roomHighlight = null;
    [SerializeField] private ParticleSystem roomValidHighlight = null;
    [SerializeField] private ParticleSystem roomInvalidHighlight = null;

    [SerializeField] private Transform keyboardRoomTargetCenter = null;
    [SerializeField] private Transform keyboardRoomTargetLow = null;
    [SerializeField] private Transform keyboardRoomTargetLeft = null;
    [SerializeField] private Transform keyboardRoomTargetRight = null;

    [SerializeField] private ParticleSystem    roomKeyboardViewingCharacterHighlight = null;
    [SerializeField] private SpriteRenderer    characterPreview                      = null;
    
    [SerializeField] private Transform          keyboardNoTargetLeft                 = null;
    [SerializeField] private Transform          keyboardNoTargetCenter               = null;
    [SerializeField] private Transform          keyboardNoTargetRight                = null;
    
    
    
    /// <summary>
    /// Last type applied by ShowRoomHighlight; anything that hides highlights must reset it, or a
    /// later call with the same type returns early and leaves them hidden.
    /// </summary>
    private TargetType currentTargetType = TargetType.None;

    public void HideAllHighlights()
    {
        roomHighlight.gameObject.SetActive (false);
        roomValidHighlight.gameObject.SetActive (false);
        roomInvalidHighlight.gameObject.SetActive (false);
        roomKeyboardViewingCharacterHighlight.gameObject.SetActive (false);
        characterPreview.enabled = false;
        // Resetting to None lets the next ShowRoomHighlight call with any other type turn its
        // highlight back on.
        currentTargetType = TargetType.None;
    }

    public Vector3 GetRoomHighlighterPosition()
    {
        // Returns the origin when no highlight is assigned.
        if (roomHighlight == null)
        {
            return Vector3.zero;
        }

        return roomHighlight.transform.position;
    }

    public ParticleSystem GetRoomHighlight()
    {
        return roomHighlight;
    }

    public Transform GetKeyboardRoomTargetCenter()
    {
        return keyboardRoomTargetCenter;
    }

    public Transform GetKeyboardRoomTargetLow()
    {
        return keyboardRoomTargetLow;
    }

    public Transform GetKeyboardRoomTargetLeft()
    {
        return keyboardRoomTargetLeft;
    }

    public Transform GetKeyboardRoomTargetRight()
    {
        return keyboardRoomTargetRight;
    }

    public Transform GetKeyboardNoTargetLeft()
    {
        return keyboardNoTargetLeft;
    }

    public Transform GetKeyboardNoTargetCenter()
    {
        return keyboardNoTargetCenter;
    }

    public Transform GetKeyboardNoTargetRight()
    {
        return keyboardNoTargetRight;
    }

    public void CharacterPlacementPreview(SpawnPoint spawningCharacterPoint, CardState cardState, MonsterManager monsterManager)
    {
        // A null card gives null character data, which hides the preview.
        CharacterPlacementPreview(spawningCharacterPoint, cardState?.GetSpawnCharacterData(), monsterManager);
    }

    public void CharacterPlacementPreview(SpawnPoint spawningCharacterPoint, CharacterData characterData, MonsterManager monsterManager)
    {
        // With no spawn point or no character, the preview is cleared and hidden rather than left
        // showing a stale sprite.
        if (spawningCharacterPoint == null || characterData == null)
        {
            characterPreview.sprite = null;
            characterPreview.enabled = false;
            return;
        }

        characterPreview.sprite = characterData.GetSprite();
        characterPreview.enabled = true;

        // The prefab variant, when present, replaces the default character prefab as the source of
        // the CharacterUI used for the offset.
        GameObject        monsterPre = monsterManager.GetDefaultCharacterPrefab();
        if (characterData.HasCharacterPrefabVariant())
        {
            monsterPre = characterData.GetCharacterPrefabVariant();
        }
        CharacterUI       characterUI = monsterPre.GetComponentInChildren<CharacterUI>();
        // A variant uses its CharacterUI's local position; otherwise the offset comes from the
        // sprite, e.g. spawn point (2,0,0) plus offset (0,1,0) places the preview at (2,1,0).
        Vector3           offsetPos = characterData.HasCharacterPrefabVariant() ? characterUI.transform.localPosition : characterUI.GetDefaultSpriteOffsets(characterData.GetSprite());
        Vector3           pos = spawningCharacterPoint.GetPosition() + offsetPos;
        characterPreview.transform.position = pos;
    }

    public void ShowRoomHighlight(TargetType targetType)
    {
        if (currentTargetType == targetType)
        {
            return;
        }

        currentTargetType = targetType;
        // Each of Highlighted, Valid and Invalid turns on its own particle system and no other,
        // while None turns all three off.
        roomHighlight.gameObject.SetActive(currentTargetType == TargetType.Highlighted);
        roomValidHighlight.gameObject.SetActive(currentTargetType == TargetType.Valid);
        roomInvalidHighlight.gameObject.SetActive(currentTargetType == TargetType.Invalid);
        // The keyboard viewing highlight is switched off on every type change.
        roomKeyboardViewingCharacterHighlight.gameObject.SetActive(false);
    }

    public void ShowRoomKeyboardViewingCharacterHighlight(bool show)
    {
        if (show)
        {
            // Clearing the room highlights first matters, because ShowRoomHighlight switches the
            // viewing highlight off, which the next line then turns back on.
            ShowRoomHighlight(TargetType.None);
        }

        roomKeyboardViewingCharacterHighlight.gameObject.SetActive(show);
    }
}
