using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Serialization;
#if UNITY_EDITOR
using UnityEditor.AddressableAssets;
using UnityEditor.AddressableAssets.Settings;
using UnityEditor.AddressableAssets.Settings.GroupSchemas;
using UnityEditor;
#endif

[CreateAssetMenu( fileName = "AssetLoadingData", menuName = "Hades/AssetLoadingData", order = 2507 )]
public class AssetLoadingData : ScriptableObject
{
	[SerializeField, Tooltip( "Always have everything loaded" )]
	bool loadAll = true;

	[SerializeField, Tooltip( "All cards and characters in game.  Used by Load All to load everything." )]
	AllGameData allGameData;

	[SerializeField, Tooltip( "All classes in game" )]
	BalanceData balanceData;

	[SerializeField, Tooltip( "Cards to always have loaded" )]
	List<CardPool> cardPoolsAlwaysLoad = new List<CardPool>();

	[SerializeField, Tooltip( "All possible cards" )]
	List<CardPool> cardPoolsAll = new List<CardPool>();

	[SerializeField, Tooltip( "Characters to always have loaded" )]
	List<CharacterData> charactersAlwaysLoad = new List<CharacterData>();

	[SerializeField, Tooltip( "In Editor load assets from bundles" )]
	bool inEditorLoadFromBundles;

	[SerializeField]
	BundlesAlwaysLoaded bundlesAlwaysLoaded;

	public bool IsLoadAll => loadAll;

	public AllGameData AllGameData => allGameData;

	public BalanceData BalanceData => balanceData;

	public List<CardPool> CardPoolsAlwaysLoad => cardPoolsAlwaysLoad;

	public List<CardPool> CardPoolsAll => cardPoolsAll;

	public List<CharacterData> CharactersAlwaysLoad => charactersAlwaysLoad;

	public bool InEditorLoadFromBundles => inEditorLoadFromBundles;

	public BundlesAlwaysLoaded BundlesAlwaysLoaded => bundlesAlwaysLoaded;
}
