using LansaLix;
using UnityEngine;
[System.Serializable]
public class CharacterDeathVFX
{
	[SerializeField] public Type type; // chose Normal, Large or Boss
	[SerializeField] public GameObject deathVfxPrefab; // create a prefab containing the VFX to play on death

	public enum Type
	{
		Normal,
		Large,
		Boss,
		/// <summary>
		/// NONE is kept last, so adding a value before it changes the stored integers of serialized
		/// fields.
		/// </summary>
		NONE
	}
}
