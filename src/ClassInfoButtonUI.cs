/*
 * Displays one class entry in a class-selection list. It fills the title, icon and selection
 * gradient from a ClassData. When the class requires DLC.Railforged and the platform reports that
 * DLC as not installed, it dims the icon, shows a lock overlay and adds a tooltip. A list owner
 * calls Set to bind and activate the entry, SetChosen to toggle the selected look, and Clear to
 * hide and unbind it. Refresh redraws the data-driven visuals and also runs every time isSubClass
 * is assigned.
 */
using System;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

/// <summary>
///     UI representation of a class in selection screen (class one would select after pushing start button)
/// </summary>
[RequireComponent(typeof(GameUISelectableButton))]
public class ClassInfoButtonUI : MonoBehaviour, IDataView<ClassData>
{
    [SerializeField]
    [LocalizedTextKeyAttribute]
    private string tooltipRailforgeDlcLockedKey = String.Empty;
    
    [SerializeField] private TMP_Text titleLabel;
    [SerializeField] private Image icon;
    [AssertNotNull] [SerializeField] private Gradient2 classSelectedGradient;
    [AssertNotNull] [SerializeField] private GameObject lockedRoot;

    [Space]
    [AssertNotNull] [SerializeField] private TooltipProviderComponent tooltipProvider;
    /// <summary>
    /// Locked icons are tinted to one-third opacity. The unlocked colour restores full white, so a
    /// reused button does not keep an earlier tint.
    /// </summary>
    private readonly Color lockedColor   = new Color(1, 1, 1, 0.333f);
    private readonly Color unlockedColor = new Color(1, 1, 1, 1);

    private GameUISelectableButton _button;
    /// <summary>
    /// Lazily fetched and cached, so GetComponent runs only on first access. RequireComponent keeps
    /// the component on the same object.
    /// </summary>
    private GameUISelectableButton button => _button ?? (_button = GetComponent<GameUISelectableButton>());

    private bool _isSubClass;
    public  ClassData classData { get; private set; }

    public bool isSubClass
    {
        get => _isSubClass;
        set
        {
            _isSubClass = value;
            // Refresh runs on every assignment, even when the value is unchanged.
            Refresh();
        }
    }

    public void Set(ClassData data, int index)
    {
        gameObject.SetActive(true);

        classData = data;

        bool classRequiresDlc = classData.GetRequiredDlc() == DLC.Railforged;
        bool customClassesAreInstalled = AppManager.PlatformServices.IsDlcInstalled(DLC.Railforged);
        // A class locks only if it requires DLC.Railforged and that DLC is missing. Classes with
        // any other required DLC are never locked here.
        bool isClassLocked = classRequiresDlc && !customClassesAreInstalled;
        
        // The tooltip list is cleared on each call, so a reused button that was locked loses its
        // message when rebound to an unlocked class.
        SetLockedRailforgedTooltip(isClassLocked);
        SetLocked(isClassLocked);
        
        Refresh();
    }

    public void SetChosen(bool chosen)
    {
        button.SetState(chosen ? GameUISelectableButton.State.Toggled_On : GameUISelectableButton.State.Default, false);
        if (classSelectedGradient)
        {
            classSelectedGradient.gameObject.SetActive(chosen);
        }

        AdjustTextColor(chosen);
    }

    public void Clear()
    {
        gameObject.SetActive(false);
        classData = null;
    }

    public void SetLockedRailforgedTooltip(bool isRailforgedLocked)
    {
        if (tooltipProvider)
        {
            tooltipProvider.ClearTooltips();
            if (isRailforgedLocked)
            {
                tooltipProvider.AddTooltip(new TooltipContent(String.Empty, tooltipRailforgeDlcLockedKey.Localize()));
            }
        }
    }
    
    private void Refresh()
    {
        // Nothing is redrawn before Set binds data, or after Clear has nulled it.
        if (classData != null)
        {
            titleLabel?.SetTextSafe(classData.GetTitle());
            if (icon)
            {
                icon.sprite = classData.GetIcon();
            }

            var gradient = classData.GetUIColorGradient();
            classSelectedGradient.EffectGradient = gradient;
        }
    }

    private void AdjustTextColor(bool chosen)
    {
        // A chosen title is drawn at half alpha and an unchosen one at full alpha; the colour's
        // RGB is left as it was.
        float textColorAlpha = chosen ? 0.5f : 1f;
        if (titleLabel)
        {
            titleLabel.color = ColorUtil.SetAlpha(titleLabel.color, textColorAlpha);
        }
    }
    
    private void SetLocked(bool locked)
    {
        if (lockedRoot)
        {
            lockedRoot.SetActive(locked);
        }

        if (icon)
        {
            icon.color = locked ? lockedColor : unlockedColor;
        }
    }
}
