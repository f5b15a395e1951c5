/*
 * Shows a class icon, title and level meter, with an optional tooltip that carries the class
 * title.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ClassIconUI : MonoBehaviour
{
    [SerializeField]
    private Image icon;

    [SerializeField]
    private ClassLevelMeterUI classLevelMeter;

    [SerializeField]
    private TextMeshProUGUI label;

    [SerializeField]
    private bool useMediumClassIcon;

    /// <summary>
    /// Shows a class as unlocked, at a level with zero progress into it.
    /// </summary>
    public void Set(ClassData classData, int level, BalanceData balanceData)
    {
        SetWithoutLevel(classData);
        classLevelMeter.ShowXp(level, 0, isUnlocked: true, balanceData);
        // The tooltip is touched only when a TooltipProviderComponent is on the same object. It is
        // cleared first so that repeated Set calls don't stack tooltips.
        if (TryGetComponent<TooltipProviderComponent>(out var component))
        {
            component.ClearTooltips();
            if (classData != null)
            {
                component.ClearTooltips();
                component.AddTooltip(new TooltipContent(classData.GetTitle(), string.Empty, TooltipDesigner.TooltipDesignType.Default));
            }
        }
    }

    public void SetWithoutLevel(ClassData classData)
    {
        // The serialized flag chooses the medium icon sprite or the standard one.
        icon.sprite = (useMediumClassIcon ? classData.GetIconMedium() : classData.GetIcon());
        TextMeshProHelper.SetTextSafe(label, classData.GetTitle());
    }
}
