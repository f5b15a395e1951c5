#define LANSALIX_LOGGING_ENABLED

using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

#if LANSALIX_LOGGING_ENABLED
using LansaLix.Logging;
#endif

public sealed class KeyMappingScreen : UIScreen
{
    public class KeyMappingRowData
    {
        public readonly UserKeyMapping mapping;
        public readonly UserKeyMappingHelper.KeyDef keyDef;
        public readonly UserKeyMappingHelper.MappingDef mappingDef;

        public readonly Action<KeyMappingRowData> bindCallback;
        public readonly Action<KeyMappingRowData> addCallback;
        public readonly Action<KeyMappingRowData> removeCallback;

        public KeyMappingRowData(UserKeyMapping mapping, UserKeyMappingHelper.KeyDef keyDef, UserKeyMappingHelper.MappingDef mappingDef, Action<KeyMappingRowData> bindCallback, Action<KeyMappingRowData> addCallback, Action<KeyMappingRowData> removeCallback)
        {
            this.mapping = mapping;
            this.keyDef = keyDef;
            this.mappingDef = mappingDef;
            this.bindCallback = bindCallback;
            this.addCallback = addCallback;
            this.removeCallback = removeCallback;
        }
    }

    [SerializeField]
    private VerticalLayoutGroup layout;

    [SerializeField]
    private GameUISelectableButton resetButton;

    private UserKeyMappings keyMappings;

    private KeyMappingRowData currentlyRemapping;

    private bool replaceBinding;

    private int frameCapturedBindInput;

    private PreferencesManager preferencesManager;

    private List<KeyMappingRow> rows = new List<KeyMappingRow>();

    protected override void Start()
    {
        base.Start();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        preferencesManager?.keyMappingsChanged.RemoveListener(HandleKeyMappingsChanged);
    }

    private void Update()
    {
        DetectBindingKeyPress();
    }

    public override ScreenName GetScreenName()
    {
        return ScreenName.KeyMapping;
    }

    public override Hud.State GetHudState()
    {
        return Hud.State.NONE;
    }

    public override ScreenManager.ScreenPriority GetScreenPriority()
    {
        return ScreenManager.ScreenPriority.Top;
    }

    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        if (DepInjector.MapProvider(newProvider, ref preferencesManager))
        {
            preferencesManager.keyMappingsChanged.AddListener(HandleKeyMappingsChanged);
        }
    }

    protected override bool CanInitialize()
    {
        return base.CanInitialize() && preferencesManager != null && inputManager != null;
    }

    protected override void Initialize()
    {
        base.Initialize();
        ClearBindingMode();
        RebuildRows(preferencesManager.KeyMappings);
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (IsInBindingMode() || frameCapturedBindInput == Time.frameCount)
        {
            if (IsBindableKeyCode(mapping.keyCode))
            {
                return true;
            }
        }

        foreach (KeyMappingRow row in rows)
        {
            if (row.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
            {
                return true;
            }
        }

        if (InputHelper.IsCloseInput(triggeredMappingID))
        {
            SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
            ClearBindingMode();
            Close();
            return true;
        }

        if (resetButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            SetDefaultMapping();
            return true;
        }

        return true;
    }

    private void HandleKeyMappingsChanged(UserKeyMappings newUserMappings)
    {
        RebuildRows(newUserMappings);
    }

    private void RebuildRows(UserKeyMappings newUserMappings)
    {
        keyMappings = newUserMappings;
        List<KeyMappingRowData> dataList = new List<KeyMappingRowData>();
        foreach (UserKeyMappingHelper.MappingDef mappingDef in inputManager.GetUserKeyMappingHelper().GetAllowableUserMappings())
        {
            UserKeyMapping mapping = FindUserKeyMapping(mappingDef);
            if (!mapping.HasAnyKeys())
            {
                dataList.Add(new KeyMappingRowData(mapping, null, mappingDef, OnBindButton, OnAddButton, OnRemoveButton));
            }
            else
            {
                foreach (string key in mapping.GetKeys())
                {
                    UserKeyMappingHelper.KeyDef keyDef = inputManager.GetUserKeyMappingHelper().GetKeyDef(key);
                    dataList.Add(new KeyMappingRowData(mapping, keyDef, mappingDef, OnBindButton, OnAddButton, OnRemoveButton));
                }
            }
        }
        rows = GameObjectUtil.PopulateViewList<KeyMappingRowData, KeyMappingRow>(layout, dataList);
    }

    private void SetDefaultMapping()
    {
        preferencesManager.KeyMappings = new UserKeyMappings();
    }

    private bool IsInBindingMode()
    {
        return currentlyRemapping != null;
    }

    private void ClearBindingMode()
    {
        currentlyRemapping = null;
    }

    private void OnBindButton(KeyMappingRowData data)
    {
        if (IsInBindingMode())
        {
            return;
        }
        currentlyRemapping = data;
        replaceBinding = true;
    }

    private void OnAddButton(KeyMappingRowData data)
    {
        if (IsInBindingMode())
        {
            return;
        }
        currentlyRemapping = data;
        replaceBinding = false;
    }

    private void OnRemoveButton(KeyMappingRowData data)
    {
        if (!IsInBindingMode())
        {
            RemoveKey(data.mapping, data.keyDef, true);
        }
    }

    private bool IsBindableKeyCode(KeyCode keyCode)
    {
        switch (keyCode)
        {
            default:
                if (keyCode != KeyCode.RightCommand && keyCode != KeyCode.LeftCommand && keyCode != KeyCode.LeftWindows && keyCode != KeyCode.RightWindows)
                {
                    return inputManager.GetUserKeyMappingHelper().GetKeyDef(keyCode) != null;
                }
                return false;
            case KeyCode.None:
            case KeyCode.Mouse0:
                return false;
        }
    }

    private void DetectBindingKeyPress()
    {
        if (IsInBindingMode() && Input.anyKeyDown)
        {
            foreach (KeyCode keyCode in Enum.GetValues(typeof(KeyCode)))
            {
                if (IsBindableKeyCode(keyCode) && Input.GetKey(keyCode))
                {
                    UserKeyMapping mapping = currentlyRemapping.mapping;
                    string keyDefNameOld = currentlyRemapping.keyDef?.name;
                    ClearBindingMode();
                    frameCapturedBindInput = Time.frameCount;
                    BindKey(mapping, keyDefNameOld, replaceBinding, keyCode);
                    break;
                }
            }
        }
    }

    private void BindKey(UserKeyMapping mapping, string keyDefNameOld, bool replace, KeyCode keyCode)
    {
        UserKeyMappingHelper.KeyDef keyDef = inputManager.GetUserKeyMappingHelper().GetKeyDef(keyCode);
        if (keyDef == null)
        {
            Log.Warning(LogGroups.UI, "Not allowed to bind a key to " + keyDef.GetDisplayName());
        }
        else if (!replace && mapping.HasKey(keyDef.name))
        {
            UserKeyMappingHelper.MappingDef mappingDef = inputManager.GetUserKeyMappingHelper().GetMappingDef(mapping.mappingDefName);
            Log.Info(LogGroups.UI, "Key " + keyDef.GetDisplayName() + " is already bound to " + mappingDef.GetDisplayName());
        }
        else
        {
            this.StartCoroutineController(BindKey_Part2(mapping, keyDefNameOld, replace, keyDef));
        }
    }

    private IEnumerator BindKey_Part2(UserKeyMapping mapping, string keyDefNameOld, bool replace, UserKeyMappingHelper.KeyDef keyDef)
    {
        List<UserKeyMapping> mappingWithKeyList = GatherOtherMappingsOfKey(mapping, keyDef.name);
        foreach (UserKeyMapping mappingWithKey in mappingWithKeyList)
        {
            UserKeyMappingHelper.MappingDef mappingDef = inputManager.GetUserKeyMappingHelper().GetMappingDef(mappingWithKey.mappingDefName);
            bool unmap = false;
            bool allow = false;
            screenManager.ShowDialog(new Dialog.Data
            {
                content = string.Format("ScreenKeyMapping_ConflictDialog_Message".Localize(), keyDef.GetDisplayName(), mappingDef.GetDisplayName()),
                showOverlay = false,
                callbackClose = delegate
                {
                    allow = true;
                },
                button1Text = "DialogConfirmation_Button1".Localize(),
                callback1 = delegate
                {
                    unmap = true;
                },
                button2Text = "DialogConfirmation_Button2".Localize(),
                callback2 = delegate
                {
                    allow = true;
                }
            });
            yield return new WaitUntil(() => unmap | allow);
            if (unmap)
            {
                RemoveKey(mappingWithKey, keyDef, false);
            }
        }
        if (replace && keyDefNameOld != null)
        {
            mapping.RemoveKey(keyDefNameOld);
        }
        mapping.AddKey(keyDef);
        keyMappings.Add(mapping);
        preferencesManager.KeyMappings = keyMappings;
    }

    private void RemoveKey(UserKeyMapping mapping, UserKeyMappingHelper.KeyDef removeKeyDef, bool setPrefs = true)
    {
        if (removeKeyDef != null && mapping.RemoveKey(removeKeyDef.name))
        {
            keyMappings.Add(mapping);
            if (setPrefs)
            {
                preferencesManager.KeyMappings = keyMappings;
            }
        }
    }

    private List<UserKeyMapping> GatherOtherMappingsOfKey(UserKeyMapping mappingThis, string keyDefName)
    {
        List<UserKeyMapping> list = new List<UserKeyMapping>();
        foreach (UserKeyMappingHelper.MappingDef mappingDef in inputManager.GetUserKeyMappingHelper().GetAllowableUserMappings())
        {
            UserKeyMapping userKeyMapping = FindUserKeyMapping(mappingDef);
            if (userKeyMapping != mappingThis && userKeyMapping.HasKey(keyDefName))
            {
                list.Add(userKeyMapping);
            }
        }
        return list;
    }

    private UserKeyMapping FindUserKeyMapping(UserKeyMappingHelper.MappingDef mappingDef)
    {
        UserKeyMapping userKeyMapping = keyMappings.FindMappingDef(mappingDef.name);
        if (userKeyMapping == null)
        {
            userKeyMapping = inputManager.GetUserKeyMappingHelper().GetDefaultUserMapping(mappingDef);
        }
        return userKeyMapping;
    }
}
