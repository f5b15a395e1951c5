using UnityEngine;
using UnityEngine.UI;

// Token: 0x02000354 RID: 852
public class SettableImage : MonoBehaviour, IDataView<Sprite>, IDataView<Color>
{
	// Token: 0x1700017D RID: 381
	// (get) Token: 0x060033CE RID: 13262 RVA: 0x000DF2E3 File Offset: 0x000DD4E3
	public Sprite content { get; private set; }

	// Token: 0x060033CF RID: 13263 RVA: 0x000DF2EB File Offset: 0x000DD4EB
	public void Clear()
	{
		// Clearing hides the whole object; either Set shows it again.
		base.gameObject.SetActive(false);
	}

	// Token: 0x060033D0 RID: 13264 RVA: 0x000DF2F9 File Offset: 0x000DD4F9
	public void Set(Sprite sprite, int index = 0)
	{
		base.gameObject.SetActive(true);
		// Sets the sprite only; the colour overload leaves content as it was.
		this.content = sprite;
		this.image.sprite = sprite;
	}

	// Token: 0x060033D1 RID: 13265 RVA: 0x000DF319 File Offset: 0x000DD519
	public void Set(Color color, int index = 0)
	{
		base.gameObject.SetActive(true);
		this.image.color = color;
	}

	// Token: 0x04002387 RID: 9095
	[SerializeField]
	private Image image;
}
