/*
 * Displays one single-player challenge: its name, description, a checkmark when the metagame save
 * records it as completed, and a row of relic icons for its mutators. ToggleSelected marks the
 * chosen entry by disabling its button and halving its opacity.
 */
using DG.Tweening;
using LansaLix;
using System.Linq;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

public class SpChallengeEntry : MonoBehaviour, IDataView<SpChallengeData, MetagameSaveData>
{
    [SerializeField]
    private GameUISelectableButton button;

    [SerializeField]
    private CanvasGroup canvasGroup;

    [SerializeField]
    private GameObject normalCheckmark;

    [SerializeField]
    private TMP_Text nameLabel;

    [SerializeField]
    private TMP_Text descriptionLabel;

    [SerializeField]
    private LayoutGroup mutatorLayout;

    public SpChallengeData ChallengeData { get; internal set; }
    public GameUISelectableButton Button => button;

    public void Clear()
    {
        gameObject.SetActive(false);

        this.ChallengeData = null;
    }

    public void Set(SpChallengeData data, MetagameSaveData metagameSave, int index)
    {
        gameObject.SetActive(true);

        this.ChallengeData = data;

        normalCheckmark.SetActive(metagameSave.HasCompletedSpChallenge(data.GetID()));

        TextMeshProHelper.SetLocKey(nameLabel, data.GetNameKey());
        TextMeshProHelper.SetLocKey(descriptionLabel, data.GetDescriptionKey());

        // Each mutator is cast to RelicData so the shared relic icon view can show it; the
        // null-conditional leaves the list null when the challenge reports no mutators.
        var mutators = data.GetMutators()?.Select(m => (RelicData)m).ToList();

        var mutatorUIs = GameObjectUtil.PopulateViewList<RelicData, RelicIconUI>(mutatorLayout, mutators);

        mutatorUIs.ForEach(ui =>
        {
            ui.SetStatusEffectManager(StatusEffectManager.Instance);
        });
    }

    public void ToggleSelected(bool selected)
    {
        // Unity's object bool check skips references left unassigned in the inspector.
        if (button)
        {
            button.interactable = !selected;
        }

        if (canvasGroup)
        {
            canvasGroup.alpha = selected ? 0.5f : 1f;
        }
    }
}
