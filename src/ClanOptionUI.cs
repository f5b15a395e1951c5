/*
 * Lets a list view show a class through its clan button, and Clear hides it.
 */
using LansaLix;
using UnityEngine;

public sealed class ClanOptionUI : MonoBehaviour, IDataView<ClassData, SaveManager>
{
	[SerializeField]
	[AssertNotNull]
	private ClanOptionButton clanOptionButton;

	public void Set(ClassData classData, SaveManager saveManager, int index)
	{
		// The index argument is ignored; the clan index is the class's position in the balance
		// data's class list.
		int classIndex = saveManager.GetBalanceData().GetClassDatas().IndexOf(classData);

		this.gameObject.SetActive(true);

		clanOptionButton.Set(classData, classIndex, saveManager);
	}

	public void Clear()
	{
		this.gameObject.SetActive(false);
	}
}
