/*
 * Activates its own GameObject only when the given card type is in the inspector list, so an empty
 * list keeps it hidden for every type.
 */
using System.Collections.Generic;
using UnityEngine;

public class ToggleByCardType : MonoBehaviour
{
	[SerializeField] private List<CardType> showForCardTypes;

	public void SetCardType(CardType type)
	{
		gameObject.SetActive(showForCardTypes.Contains(type));
	}
}
