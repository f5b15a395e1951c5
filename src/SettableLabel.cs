using TMPro;
using UnityEngine;

// Token: 0x02000355 RID: 853
public class SettableLabel : MonoBehaviour, IDataView<string>, IDataView<TextInLanguage>
{
	// Token: 0x1700017E RID: 382
	// (get) Token: 0x060033D3 RID: 13267 RVA: 0x000DF33C File Offset: 0x000DD53C
	public TextInLanguage content { get; private set; }

	// Token: 0x060033D4 RID: 13268 RVA: 0x000DF2EB File Offset: 0x000DD4EB
	public void Clear()
	{
		base.gameObject.SetActive(false);
	}

	// Token: 0x060033D5 RID: 13269 RVA: 0x000DF344 File Offset: 0x000DD544
	public void Set(string data, int index = 0)
	{
		// A plain string becomes TextInLanguage with no language set.
		this.Set(new TextInLanguage(data), index);
	}

	// Token: 0x060033D6 RID: 13270 RVA: 0x000DF353 File Offset: 0x000DD553
	public void Set(TextInLanguage data, int index = 0)
	{
		base.gameObject.SetActive(true);
		this.content = data;
		// The language is set before the text so the text is shown in that language.
		this.label.SetOverrideLanguage(data.language);
		this.label.SetTextOrLocKey(data.text);
	}

	// Token: 0x04002388 RID: 9096
	[SerializeField]
	private TMP_Text label;
}
