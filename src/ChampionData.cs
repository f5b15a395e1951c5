/*
 * An editor-created asset grouping a champion's card, starter card, upgrade tree, icons, portrait
 * and selection cue; every field except the cue is marked AssertNotNull.
 */
using LansaLix;
using UnityEngine;

[CreateAssetMenu(menuName = "Hades/ChampionData", order = 2103)]
public class ChampionData : ScriptableObject
{
	[AssertNotNull]
	public CardData championCardData;

	[AssertNotNull]
	public CardData starterCardData;

	[AssertNotNull]
	public CardUpgradeTreeData upgradeTree;

	[AssertNotNull]
	public Sprite championIcon;

	[AssertNotNull]
	public Sprite championLockedIcon;

	[AssertNotNull]
	public Sprite championPortrait;

	public string championSelectedCue;
}
