using System.Collections;
using System.Collections.Generic;
using LansaLix;

/// <summary>
/// Enchant: every other unit of the target team in the enchanter's room has the effect's statuses
/// while the enchanter lives. A unit that leaves the room, or outlives the enchanter, loses the
/// stacks the enchantment gave it.
/// </summary>
[SearchWindowPath("Status Effects")]
public sealed class CardEffectEnchant : CardEffectBase, ICardEffectEnchant
{
    private CardEffectState cardEffectState;
    private CharacterState enchanter;
    private ICoreGameManagers coreGameManagers;

    /// <summary>
    /// The stacks given, per unit and status.
    /// </summary>
    private Dictionary<CharacterState, Dictionary<string, int>> granted = new Dictionary<CharacterState, Dictionary<string, int>>();

    /// <summary>
    /// The real grants while the enchanter is in preview, when granted holds the preview's.
    /// </summary>
    private Dictionary<CharacterState, Dictionary<string, int>> grantedOutsidePreview;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effects To Grant"),
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamSubtype)] = new PropDescription("Target Subtype"),
        };
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);
        this.cardEffectState = cardEffectState;
    }

    public void SetEnchanterCharacter(CharacterState enchanter, ICoreGameManagers coreGameManagers)
    {
        this.enchanter = enchanter;
        this.coreGameManagers = coreGameManagers;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        this.cardEffectState = cardEffectState;
        if (enchanter == null && cardEffectParams.selfTarget != null)
        {
            SetEnchanterCharacter(cardEffectParams.selfTarget, coreGameManagers);
        }
        OnUpdateEnchantments();
        yield break;
    }

    public void OnUpdateEnchantments()
    {
        if (enchanter == null || cardEffectState == null)
        {
            return;
        }
        if (grantedOutsidePreview != null && !enchanter.PreviewMode)
        {
            // The preview ended and its states were dropped; so are its grants.
            granted = grantedOutsidePreview;
            grantedOutsidePreview = null;
        }

        using (GenericPools.GetList(out List<CharacterState> enchanted))
        {
            CollectEnchantedUnits(enchanted);

            using (GenericPools.GetList(out List<CharacterState> noLongerEnchanted))
            {
                foreach (CharacterState unit in granted.Keys)
                {
                    if (!enchanted.Contains(unit))
                    {
                        noLongerEnchanted.Add(unit);
                    }
                }
                foreach (CharacterState unit in noLongerEnchanted)
                {
                    TakeBack(unit);
                }
            }

            foreach (CharacterState unit in enchanted)
            {
                if (!granted.ContainsKey(unit))
                {
                    Grant(unit);
                }
            }
        }
    }

    public void PrepareForPreview()
    {
        if (grantedOutsidePreview != null)
        {
            return;
        }
        grantedOutsidePreview = granted;
        granted = new Dictionary<CharacterState, Dictionary<string, int>>();
        foreach (KeyValuePair<CharacterState, Dictionary<string, int>> entry in grantedOutsidePreview)
        {
            granted.Add(entry.Key, new Dictionary<string, int>(entry.Value));
        }
    }

    public static void GetTooltipsStatusList(CardEffectData cardEffectData, ref List<string> outStatusIdList)
    {
        foreach (StatusEffectStackData item in cardEffectData.GetParamStatusEffects())
        {
            outStatusIdList.Add(item.statusId);
        }
    }

    /// <summary>
    /// The living units of the target team in the enchanter's room, other than the enchanter,
    /// that have the target subtype when one is set. None while the enchanter is dead.
    /// </summary>
    private void CollectEnchantedUnits(List<CharacterState> enchanted)
    {
        if (enchanter.IsDestroyed || !enchanter.IsAlive)
        {
            return;
        }
        RoomState room = enchanter.GetCurrentRoom();
        if (room == null)
        {
            return;
        }
        room.AddCharactersToList(enchanted, cardEffectState.GetTargetTeamType());
        SubtypeData subtype = cardEffectState.GetTargetCharacterSubtype();
        enchanted.RemoveAll(unit => unit == enchanter || unit.IsDestroyed || !unit.IsAlive || (subtype != null && !unit.GetHasSubtype(subtype)));
    }

    /// <summary>
    /// Gives the unit the statuses and records how many stacks it actually gained of each, after
    /// its own modifiers.
    /// </summary>
    private void Grant(CharacterState unit)
    {
        Dictionary<string, int> gained = new Dictionary<string, int>();
        granted.Add(unit, gained);
        StatusEffectStackData[] statusEffects = cardEffectState.GetParamStatusEffectStackData();
        if (statusEffects == null)
        {
            return;
        }
        using (GenericPools.Get(out CharacterState.AddStatusEffectParams addStatusEffectParams))
        {
            addStatusEffectParams.fromEffectType = typeof(CardEffectEnchant);
            addStatusEffectParams.sourceIsHero = cardEffectState.GetSourceTeamType() == Team.Type.Heroes;
            foreach (StatusEffectStackData statusEffect in statusEffects)
            {
                int before = unit.GetStatusEffectStacks(statusEffect.statusId);
                unit.AddStatusEffect(statusEffect.statusId, statusEffect.count, addStatusEffectParams, enchanter);
                int added = unit.GetStatusEffectStacks(statusEffect.statusId) - before;
                if (added > 0)
                {
                    gained.TryGetValue(statusEffect.statusId, out int total);
                    gained[statusEffect.statusId] = total + added;
                }
            }
        }
    }

    /// <summary>
    /// Removes the stacks that the enchantment gave the unit, if it is still there to lose them.
    /// </summary>
    private void TakeBack(CharacterState unit)
    {
        Dictionary<string, int> gained = granted[unit];
        granted.Remove(unit);
        if (unit == null || unit.IsDestroyed)
        {
            return;
        }
        foreach (KeyValuePair<string, int> stacks in gained)
        {
            int current = unit.GetStatusEffectStacks(stacks.Key);
            if (current > 0)
            {
                unit.RemoveStatusEffect(stacks.Key, System.Math.Min(stacks.Value, current), false);
            }
        }
    }
}
