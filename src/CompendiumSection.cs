/*
 * Base for one page section of a compendium screen. Initialize stores the shared managers passed
 * in by the screen, caches the metagame save from the save manager and then calls the subclass's
 * InitializeImpl, so subclasses can rely on those fields there. Open and Close toggle the
 * GameObject and dispatch enable or disable signals for the main navigation layer when one is
 * assigned. Start subscribes to the language-changed signal and OnDestroy unsubscribes, routing it
 * to OnLanguageChanged. Page-turn, input and cheat hooks do nothing or return false by default, so
 * a section that does not override them refuses page turns and ignores screen input.
 */
using LansaLix;
using UnityEngine;

public abstract class CompendiumSection : MonoBehaviour
{
    [SerializeField] protected CompendiumScreen.Section _section;
    [SerializeField, AssertNotNull] protected BaseNavigationLayer mainNavLayer;

    protected CompendiumScreen compendiumScreen;
    protected AssetLoadingManager assetLoadingManager;
    protected SaveManager saveManager;
    protected ScreenManager screenManager;
    protected MetagameSaveData metagameSave;
    protected StatusEffectManager statusEffectManager;
    protected SoundManager soundManager;

    protected abstract void InitializeImpl();

    public CompendiumScreen.Section Section => _section;

    public virtual IGameUIComponent GetDefaultGameUISelectable() { return null; }

    protected virtual void Start()
    {
        LansaLix.CoreSignals.LanguageChanged.AddListener(OnLanguageChanged);
    }

    protected virtual void OnDestroy()
    {
        LansaLix.CoreSignals.LanguageChanged.RemoveListener(OnLanguageChanged);
    }

    public virtual void Initialize(CompendiumScreen compendiumScreen, ScreenManager screenManager, SaveManager saveManager, AssetLoadingManager assetLoadingManager, StatusEffectManager statusEffectManager, SoundManager soundManager)
    {
        this.compendiumScreen = compendiumScreen;
        this.assetLoadingManager = assetLoadingManager;
        this.screenManager = screenManager;
        this.saveManager = saveManager;
        // Read from the save manager once, at initialization, rather than on each use.
        this.metagameSave = saveManager.GetMetagameSave();
        this.statusEffectManager = statusEffectManager;
        this.soundManager = soundManager;

        // Called last so the subclass sees every field above already assigned.
        InitializeImpl();
    }

    public virtual void RemoveListeners() { }

    public virtual void Open(bool openedFromGameplay)
    {
        gameObject.SetActive(true);
		// With no layer assigned, opening only activates the GameObject and no navigation signal
		// is sent.
		if (mainNavLayer != null)
		{
			mainNavLayer.LayerEnabledSignal.Dispatch(mainNavLayer);
		}
	}

	public virtual void Close()
    {
        gameObject.SetActive(false);
		if (mainNavLayer != null)
		{
			mainNavLayer.LayerDisabledSignal.Dispatch(mainNavLayer);
		}
	}

    public virtual bool CanTurnPage(PageTurnZone.TurnDir dir)
    {
        return false;
    }

    public virtual bool CanNavigationTurnPage(PageTurnZone.TurnDir dir)
    {
        return false;
    }

    public virtual void TurnPage(int dir) {}

    public virtual void DiscoverAllCheat(MetagameSaveData saveData) { }

    protected virtual void OnLanguageChanged() { }

    public virtual void SetLayerNavigatable(bool navigatable)
    {
        // Turns navigation on or off for the selectables under this section's transform.
        InputManager.ToggleSelectableNavigation(transform, navigatable);
    }

    public virtual bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        return false;
    }
}
