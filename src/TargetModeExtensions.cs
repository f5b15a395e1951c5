/*
 * Classifies TargetMode values by how a card or ability picks targets: card piles, the card
 * targeting style, single-target, single-room, multi-room and random. Each test is independent, so
 * one mode can match several. RandomFromAnyRoom, for example, counts as targetless, single-target,
 * multi-room and random.
 */
using I2.Loc;

public static class TargetModeExtensions
{
	public static bool TargetModeIsACardPile(this TargetMode targetMode)
	{
		// Matches the five pile modes. Pyre is treated as targetless below but is not a pile.
		return targetMode == TargetMode.DrawPile || targetMode == TargetMode.Discard || targetMode == TargetMode.Hand || targetMode == TargetMode.Exhaust || targetMode == TargetMode.Eaten;
	}

	public static CardTargetMode GetCardTargetMode(this TargetMode targetMode)
	{
		// DropTargetCharacter is checked first and is the only mode that maps to SingleTarget.
		// Every mode missing from both checks falls to Other.
		if (targetMode == TargetMode.DropTargetCharacter)
		{
			return CardTargetMode.SingleTarget;
		}
		if (targetMode == TargetMode.Pyre || targetMode == TargetMode.Hand || targetMode == TargetMode.DrawPile || targetMode == TargetMode.Discard || targetMode == TargetMode.Eaten || targetMode == TargetMode.Exhaust || targetMode == TargetMode.RandomInRoom || targetMode == TargetMode.RandomFromAnyRoom || targetMode == TargetMode.Floor || targetMode == TargetMode.FrontInRoom)
		{
			return CardTargetMode.Targetless;
		}
		return CardTargetMode.Other;
	}

	public static bool GetResolvesToSingleTarget(this TargetMode targetMode)
	{
		// Covers modes that end on one character even when that character is picked at random.
		// RandomInRoom and RandomFromAnyRoom therefore also pass the random test.
		return targetMode == TargetMode.RandomInRoom || targetMode == TargetMode.FrontInRoom || targetMode == TargetMode.Self || targetMode == TargetMode.LastAttackedCharacter || targetMode == TargetMode.FrontWithStatus || targetMode == TargetMode.BackInRoom || targetMode == TargetMode.DropTargetCharacter || targetMode == TargetMode.Weakest || targetMode == TargetMode.LastAttackerCharacter || targetMode == TargetMode.LastFeederCharacter || targetMode == TargetMode.LastSpawnedMorsel || targetMode == TargetMode.WeakestAllRooms || targetMode == TargetMode.StrongestAllRooms || targetMode == TargetMode.LastEquippedCharacter || targetMode == TargetMode.LastSacrificedCharacter || targetMode == TargetMode.RandomFromAnyRoom || targetMode == TargetMode.LastSpawnedCharacter;
	}

	public static bool GetIsRoomTargeting(this TargetMode targetMode)
	{
		// FrontInRoomAndRoomAbove passes both this test and the multi-room test, so the two are
		// not exclusive.
		return targetMode == TargetMode.Room || targetMode == TargetMode.RandomInRoom || targetMode == TargetMode.FrontInRoom || targetMode == TargetMode.RoomHealTargets || targetMode == TargetMode.FrontWithStatus || targetMode == TargetMode.BackInRoom || targetMode == TargetMode.Weakest || targetMode == TargetMode.FrontInRoomAndRoomAbove;
	}

	public static bool GetIsMultiRoomTargeting(this TargetMode targetMode)
	{
		return targetMode == TargetMode.Tower || targetMode == TargetMode.Pyre || targetMode == TargetMode.FrontInAllRooms || targetMode == TargetMode.FrontInRoomAndRoomAbove || targetMode == TargetMode.WeakestAllRooms || targetMode == TargetMode.StrongestAllRooms || targetMode == TargetMode.RandomFromAnyRoom;
	}

	public static bool GetIsRandomTargeting(this TargetMode targetMode)
	{
		return targetMode == TargetMode.RandomInRoom || targetMode == TargetMode.RandomFromAnyRoom;
	}
}
