using System;
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Token: 0x020002DD RID: 733
public sealed class PrimaryAbilityDisplay : MonoBehaviour
{
	// Token: 0x0600312E RID: 12590 RVA: 0x000D5B61 File Offset: 0x000D3D61
	public void Start()
	{
		// Keeps the serialized default colour when no label is assigned; Reset later restores the
		// label to this colour.
		if (this.abilityLabel != null)
		{
			this.startingColor = this.abilityLabel.color;
		}
	}

	// Token: 0x0600312F RID: 12591 RVA: 0x000D5B7E File Offset: 0x000D3D7E
	public void SetModifiable(bool modifiable)
	{
		this.modifiable = modifiable;
	}

	// Token: 0x06003130 RID: 12592 RVA: 0x000D5B87 File Offset: 0x000D3D87
	public void Reset()
	{
		// A display locked with SetModifiable(false) ignores every Reset and Set call, so it keeps
		// whatever it last showed.
		if (!this.modifiable)
		{
			return;
		}
		// Clearing every flag here means each Set starts from nothing; children only change state
		// when SetChildrenVisible runs afterwards.
		this.wantChildVisible = 0;
		this.abilityLabel.color = this.startingColor;
	}

	// Token: 0x06003131 RID: 12593 RVA: 0x000D5BB8 File Offset: 0x000D3DB8
	private void SetVisible(GameObject obj, PrimaryAbilityDisplay.WantVisible flag)
	{
		if (obj == null)
		{
			return;
		}
		// Calls SetActive only when the wanted state differs from the current one, so unchanged
		// children are left alone.
		if ((this.wantChildVisible & flag) != 0 == !obj.activeSelf)
		{
			obj.SetActive((this.wantChildVisible & flag) != 0);
		}
	}

	// Token: 0x06003132 RID: 12594 RVA: 0x000D5BE8 File Offset: 0x000D3DE8
	private void SetChildrenVisible()
	{
		this.SetVisible(this.attackIcon, PrimaryAbilityDisplay.WantVisible.AttackIcon);
		this.SetVisible(this.healAbilityIcon, PrimaryAbilityDisplay.WantVisible.HealAbilityIcon);
		this.SetVisible(this.noAttackIcon, PrimaryAbilityDisplay.WantVisible.NoAttackIcon);
		// The ability label has no null check, unlike the multistrike children, so it must be
		// assigned.
		this.SetVisible(this.abilityLabel.gameObject, PrimaryAbilityDisplay.WantVisible.AbilityLabel);
		if (this.multistrikeAbilityLabel != null)
		{
			this.SetVisible(this.multistrikeAbilityLabel.gameObject, PrimaryAbilityDisplay.WantVisible.MultistrikeAbilityLabel);
		}
		if (this.multistrikeAttackIcon != null)
		{
			this.SetVisible(this.multistrikeAttackIcon, PrimaryAbilityDisplay.WantVisible.MultistrikeAttackIcon);
		}
	}

	// Token: 0x06003133 RID: 12595 RVA: 0x000D5C5C File Offset: 0x000D3E5C
	public void Set(CharacterData characterData, string attackDamage, Color setColor)
	{
		if (!this.modifiable)
		{
			return;
		}
		// Reset clears the flags so icons from the previous character do not stay visible
		// alongside the new ones.
		this.Reset();
		if (characterData.GetCanAttack())
		{
			this.abilityLabel.SetTextSafe(attackDamage, false);
			this.abilityLabel.color = setColor;
			this.wantChildVisible |= PrimaryAbilityDisplay.WantVisible.AbilityLabel;
			this.wantChildVisible |= PrimaryAbilityDisplay.WantVisible.AttackIcon;
		}
		else
		{
			CardEffectData healerEffect = characterData.GetHealerEffect();
			if (healerEffect != null)
			{
				this.wantChildVisible |= PrimaryAbilityDisplay.WantVisible.HealAbilityIcon;
				// Healers show the effect's integer parameter in place of attack damage.
				this.abilityLabel.SetTextSafe("{0}", healerEffect.GetParamInt(), false);
				this.wantChildVisible |= PrimaryAbilityDisplay.WantVisible.AbilityLabel;
			}
			else
			{
				this.wantChildVisible |= PrimaryAbilityDisplay.WantVisible.NoAttackIcon;
			}
		}
		if (this.attackResizer != null)
		{
			// Restores the resizer's normal dimensions; SetForEquipment passes true to use the
			// alternative ones.
			this.attackResizer.ApplyAlternativeDimensions(false, 0f, Ease.Unset, 0f);
		}
		this.SetChildrenVisible();
	}

	// Token: 0x06003134 RID: 12596 RVA: 0x000D5D20 File Offset: 0x000D3F20
	public void Set(CharacterState characterState)
	{
		if (!this.modifiable)
		{
			return;
		}
		this.Reset();
		if (characterState.GetCanAttack())
		{
			// Attackers go through the five-argument Set, which also caches the values for
			// SetShowMaxAttack.
			this.Set(true, characterState.GetAttackDamage(), characterState.GetNumAttacks(), characterState.GetAttackDamageWithoutStatusEffectBuffs(), PrimaryAbilityDisplay.AttackColor.Normal);
		}
		else
		{
			CardEffectState healerEffect = characterState.GetHealerEffect();
			if (healerEffect != null)
			{
				this.wantChildVisible |= PrimaryAbilityDisplay.WantVisible.HealAbilityIcon;
				this.abilityLabel.SetTextSafe(healerEffect.ToStringIntOrIntRange(false), true);
				this.wantChildVisible |= PrimaryAbilityDisplay.WantVisible.AbilityLabel;
			}
			else
			{
				this.wantChildVisible |= PrimaryAbilityDisplay.WantVisible.NoAttackIcon;
			}
		}
		if (this.attackResizer != null)
		{
			this.attackResizer.ApplyAlternativeDimensions(false, 0f, Ease.Unset, 0f);
		}
		this.SetChildrenVisible();
	}

	// Token: 0x06003135 RID: 12597 RVA: 0x000D5DE0 File Offset: 0x000D3FE0
	public void SetForEquipment(string attackDamage, Color setColor)
	{
		if (!this.modifiable)
		{
			return;
		}
		this.Reset();
		this.abilityLabel.SetTextSafe(attackDamage, false);
		this.abilityLabel.color = setColor;
		this.wantChildVisible |= PrimaryAbilityDisplay.WantVisible.AbilityLabel;
		this.wantChildVisible |= PrimaryAbilityDisplay.WantVisible.AttackIcon;
		if (this.attackResizer != null)
		{
			this.attackResizer.ApplyAlternativeDimensions(true, 0f, Ease.Unset, 0f);
		}
		this.SetChildrenVisible();
	}

	// Token: 0x06003136 RID: 12598 RVA: 0x000D5E60 File Offset: 0x000D4060
	public Color GetColor(PrimaryAbilityDisplay.AttackColor color)
	{
		// Any value other than Increase or Decrease, including Normal, falls back to the starting
		// colour.
		if (color != PrimaryAbilityDisplay.AttackColor.Increase)
		{
			if (color != PrimaryAbilityDisplay.AttackColor.Decrease)
			{
				return this.startingColor;
			}
			return this.decreaseColor;
		}
		else
		{
			return this.increaseColor;
		}
	}

	// Token: 0x06003137 RID: 12599 RVA: 0x000D5E88 File Offset: 0x000D4088
	public void Set(bool canAttack, int attack, int numAttacks, int unmodifiedAttack, PrimaryAbilityDisplay.AttackColor attackColor)
	{
		if (!this.modifiable)
		{
			return;
		}
		// The values are cached before the canAttack check so SetShowMaxAttack can redraw with the
		// same data later.
		this.cachedCanAttack = canAttack;
		this.cachedAttack = attack;
		this.cachedNumAttacks = numAttacks;
		this.cachedUnmodifiedAttack = unmodifiedAttack;
		this.cachedAttackColor = attackColor;
		// This overload does not call Reset, so a unit that cannot attack leaves the flags and
		// labels as they were.
		if (!canAttack)
		{
			return;
		}
		// Both keys are formatted with {0} as damage and {1} as attack count; with 3 damage and 2
		// attacks the multistrike key gets (3, 2).
		string attackKey = (numAttacks > 1) ? this.attackMultistrikeKey : this.attackStandardKey;
		string text = string.Format(attackKey.Localize(null), attack, numAttacks);
		if (this.showMaxAttack)
		{
			string unmodifiedText = string.Format(attackKey.Localize(null), unmodifiedAttack, numAttacks);
			// With max attack shown, the max key wraps the current text and the text built from
			// the unmodified attack, e.g. the 3x2 and 5x2 strings.
			text = string.Format(this.attackMaxKey.Localize(null), text, unmodifiedText);
		}
		// The multistrike children are used only when both are assigned; otherwise multi-hit text
		// goes on the standard label.
		bool flag = numAttacks > 1 && this.multistrikeAbilityLabel != null && this.multistrikeAttackIcon != null;
		if (flag)
		{
			this.multistrikeAbilityLabel.SetTextSafe(text, false);
			this.multistrikeAbilityLabel.color = this.GetColor(attackColor);
		}
		else
		{
			this.abilityLabel.SetTextSafe(text, false);
			this.abilityLabel.color = this.GetColor(attackColor);
		}
		this.wantChildVisible |= (flag ? PrimaryAbilityDisplay.WantVisible.MultistrikeAbilityLabel : PrimaryAbilityDisplay.WantVisible.AbilityLabel);
		this.wantChildVisible |= (flag ? PrimaryAbilityDisplay.WantVisible.MultistrikeAttackIcon : PrimaryAbilityDisplay.WantVisible.AttackIcon);
		// The other pair of label and icon is cleared so a switch between single and multi-hit
		// never shows both.
		this.wantChildVisible &= ~(flag ? PrimaryAbilityDisplay.WantVisible.AbilityLabel : PrimaryAbilityDisplay.WantVisible.MultistrikeAbilityLabel);
		this.wantChildVisible &= ~(flag ? PrimaryAbilityDisplay.WantVisible.AttackIcon : PrimaryAbilityDisplay.WantVisible.MultistrikeAttackIcon);
		this.SetChildrenVisible();
	}

	// Token: 0x06003138 RID: 12600 RVA: 0x000D5FEC File Offset: 0x000D41EC
	public void SetShowMaxAttack(bool value)
	{
		this.showMaxAttack = value;
		this.Set(this.cachedCanAttack, this.cachedAttack, this.cachedNumAttacks, this.cachedUnmodifiedAttack, this.cachedAttackColor);
	}

	// Token: 0x040021E2 RID: 8674
	[SerializeField]
	private GameObject attackIcon;

	// Token: 0x040021E3 RID: 8675
	[SerializeField]
	private GameObject multistrikeAttackIcon;

	// Token: 0x040021E4 RID: 8676
	[SerializeField]
	private GameObject healAbilityIcon;

	// Token: 0x040021E5 RID: 8677
	[SerializeField]
	private GameObject noAttackIcon;

	// Token: 0x040021E6 RID: 8678
	[SerializeField]
	private TMP_Text abilityLabel;

	// Token: 0x040021E7 RID: 8679
	[SerializeField]
	private TMP_Text multistrikeAbilityLabel;

	// Token: 0x040021E8 RID: 8680
	[SerializeField]
	private TransformResizer attackResizer;

	// Token: 0x040021E9 RID: 8681
	[Header("Attack Key Strings")]
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string attackStandardKey;

	// Token: 0x040021EA RID: 8682
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string attackMultistrikeKey;

	// Token: 0x040021EB RID: 8683
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string attackMultistrikeTwoLineKey;

	// Token: 0x040021EC RID: 8684
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string attackMaxKey;

	// Token: 0x040021ED RID: 8685
	[Header("Colors")]
	[SerializeField]
	private Color startingColor = Color.white;

	// Token: 0x040021EE RID: 8686
	[SerializeField]
	private Color increaseColor = Color.green;

	// Token: 0x040021EF RID: 8687
	[SerializeField]
	private Color decreaseColor = Color.red;

	// Token: 0x040021F0 RID: 8688
	private bool modifiable = true;

	// Token: 0x040021F1 RID: 8689
	private bool showMaxAttack;

	// Token: 0x040021F2 RID: 8690
	private bool cachedCanAttack;

	// Token: 0x040021F3 RID: 8691
	private int cachedAttack;

	// Token: 0x040021F4 RID: 8692
	private int cachedNumAttacks;

	// Token: 0x040021F5 RID: 8693
	private int cachedUnmodifiedAttack;

	// Token: 0x040021F6 RID: 8694
	private PrimaryAbilityDisplay.AttackColor cachedAttackColor;

	// Token: 0x040021F7 RID: 8695
	private PrimaryAbilityDisplay.WantVisible wantChildVisible;

	// Token: 0x020006C5 RID: 1733
	public enum AttackColor
	{
		// Token: 0x0400363C RID: 13884
		Normal,
		// Token: 0x0400363D RID: 13885
		Increase,
		// Token: 0x0400363E RID: 13886
		Decrease
	}

	// Token: 0x020006C6 RID: 1734
	[Flags]
	private enum WantVisible
	{
		// Token: 0x04003640 RID: 13888
		AttackIcon = 1,
		// Token: 0x04003641 RID: 13889
		HealAbilityIcon = 2,
		// Token: 0x04003642 RID: 13890
		NoAttackIcon = 4,
		// Token: 0x04003643 RID: 13891
		AbilityLabel = 8,
		// Token: 0x04003644 RID: 13892
		MultistrikeAbilityLabel = 16,
		// Token: 0x04003645 RID: 13893
		MultistrikeAttackIcon = 32
	}
}
