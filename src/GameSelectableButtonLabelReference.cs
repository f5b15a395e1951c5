/*
 * Exposes a TextMeshPro label through a public field.
 */
using UnityEngine;

public class GameSelectableButtonLabelReference : MonoBehaviour
{
    public TMPro.TextMeshProUGUI label;
}
