/*
 * Shows a character's pyre heart as a selectable button with a title, HUD sprite, attack value and
 * starting health. Set stores the CharacterData, shows the object and fills the widgets, and Clear
 * hides the object and drops the data. SetChosen marks the selected entry through the button
 * state, an indicator object and a dimmed title.
 */
using TMPro;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(GameUISelectableButton))]
public class PyreHeartInfoButtonUI : MonoBehaviour, IDataView<CharacterData>
{
    [SerializeField] private TMP_Text titleLabel;
    [SerializeField] private Image icon;
    [SerializeField] private PrimaryAbilityDisplay abilityUI;
    [SerializeField] private TextMeshProUGUI healthUILabel;
    [SerializeField, AssertNotNull] private GameObject pyreheartSelectedIndicator;

    private GameUISelectableButton _button;

    /// <summary>
    /// Looks up the button on the same object, which RequireComponent ensures exists, and caches it
    /// after the first use.
    /// </summary>
    private GameUISelectableButton Button => _button ?? (_button = GetComponent<GameUISelectableButton>());

    public CharacterData PyreHeartCharacterData { get; private set; }

    public void Set(CharacterData data, int index)
    {
        gameObject.SetActive(true);
        PyreHeartCharacterData = data;
        Refresh();
    }

    public void SetChosen(bool chosen)
    {
        Button.SetState(chosen ? GameUISelectableButton.State.Selected : GameUISelectableButton.State.Normal);

        if (pyreheartSelectedIndicator)
        {
            pyreheartSelectedIndicator.SetActive(chosen);
        }

        AdjustTextColor(chosen);
    }

    public void Clear()
    {
        gameObject.SetActive(false);
        PyreHeartCharacterData = null;
    }

    private void Refresh()
    {
        // With null data, the widgets keep whatever they showed before.
        if (null != PyreHeartCharacterData)
        {
            TextMeshProHelper.SetLocKey(titleLabel, PyreHeartCharacterData.GetNameKey());

            PyreHeartData heartData = PyreHeartCharacterData.GetPyreHeartData();
            if (icon)
            {
                icon.sprite = heartData.GetHudSprite();
            }

            Color normalColor = abilityUI.GetColor(PrimaryAbilityDisplay.AttackColor.Normal);
            var heartAttack = heartData.GetAttack().ToString();
            // The attack value is passed as text and always shown in the display's Normal colour.
            abilityUI.Set(PyreHeartCharacterData, heartAttack, normalColor);

            TextMeshProHelper.SetTextSafe(healthUILabel, heartData.GetStartingHP().ToString());
        }
    }

    private void AdjustTextColor(bool chosen)
    {
        // Chosen entries show the title at half alpha, and unchosen entries at full alpha.
        float alphaTint = chosen ? 0.5f : 1f;

        if (titleLabel)
        {
            titleLabel.color = titleLabel.color.SetAlpha(alphaTint);
        }
    }
}
