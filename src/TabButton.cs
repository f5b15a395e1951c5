using LansaLix;
using UnityEngine;
using UnityEngine.UI;

// Token: 0x02000357 RID: 855
[RequireComponent(typeof(GameUISelectableButton))]
public class TabButton : MonoBehaviour
{
	// Token: 0x1700017F RID: 383
	// (get) Token: 0x060033DD RID: 13277 RVA: 0x000DF3FE File Offset: 0x000DD5FE
	public GameUISelectableButton button
	{
		get
		{
			// The button is looked up once and cached; RequireComponent ensures it exists.
			return this._button ?? (this._button = base.GetComponent<GameUISelectableButton>());
		}
	}

	// Token: 0x17000180 RID: 384
	// (get) Token: 0x060033DE RID: 13278 RVA: 0x000DF41F File Offset: 0x000DD61F
	// (set) Token: 0x060033DF RID: 13279 RVA: 0x000DF431 File Offset: 0x000DD631
	public bool interactable
	{
		get
		{
			return this.button.interactable;
		}
		set
		{
			this.button.interactable = value;
			// The tab edge shows only while the tab is not interactable.
			this.tabEdge.enabled = !value;
		}
	}

	// Token: 0x0400238C RID: 9100
	[SerializeField]
	private Image tabEdge;

	// Token: 0x0400238D RID: 9101
	private GameUISelectableButton _button;
}
