using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// Token: 0x02000337 RID: 823
[RequireComponent(typeof(Image))]
public class RandomImage : MonoBehaviour
{
	// Token: 0x06003309 RID: 13065 RVA: 0x000DDF68 File Offset: 0x000DC168
	private void Awake()
	{
		// With no sprites listed the image keeps its assigned sprite.
		if (!this.possibleSprites.IsNullOrEmpty<Sprite>())
		{
			base.GetComponent<Image>().sprite = this.possibleSprites.RandomElement(RngId.NonDeterministic);
		}
	}

	// Token: 0x04002328 RID: 9000
	[SerializeField]
	private List<Sprite> possibleSprites;
}
