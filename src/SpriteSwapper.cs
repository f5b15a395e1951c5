using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// Token: 0x02000356 RID: 854
[RequireComponent(typeof(Image))]
public class SpriteSwapper : MonoBehaviour, IDataView<bool>
{
	// Token: 0x060033D8 RID: 13272 RVA: 0x000DF3A0 File Offset: 0x000DD5A0
	public void SetAlternativeSprite(bool alternative)
	{
		// false picks the first sprite and true the second.
		this.SetSprite(alternative ? 1 : 0);
	}

	// Token: 0x060033D9 RID: 13273 RVA: 0x000DF3AE File Offset: 0x000DD5AE
	public void SetSprite(int index)
	{
		// Out-of-range indices go to the nearest end; an empty list still fails on the indexer.
		index = Mathf.Clamp(index, 0, this.sprites.Count - 1);
		if (this.image == null)
		{
			this.image = base.GetComponent<Image>();
		}
		this.image.sprite = this.sprites[index];
		if (this.disableImageWhenNoSprite)
		{
			// Hides the Image when the chosen entry is null so no blank image shows.
			this.image.enabled = (this.image.sprite != null);
		}
	}

	// Token: 0x060033DA RID: 13274 RVA: 0x000DF2EB File Offset: 0x000DD4EB
	public void Clear()
	{
		base.gameObject.SetActive(false);
	}

	// Token: 0x060033DB RID: 13275 RVA: 0x000DF3E8 File Offset: 0x000DD5E8
	public void Set(bool data, int index)
	{
		base.gameObject.SetActive(true);
		this.SetAlternativeSprite(data);
	}

	// Token: 0x04002389 RID: 9097
	[SerializeField]
	private List<Sprite> sprites;

	// Token: 0x0400238A RID: 9098
	[SerializeField]
	private bool disableImageWhenNoSprite;

	// Token: 0x0400238B RID: 9099
	private Image image;
}
