/*
 * Extension methods on CardType that look up a display name key, a card text key and a deck screen
 * sort position from three tables keyed by card type. A lookup that misses logs a warning and
 * returns an empty string, or 999 for the sort order.
 */
using System.Collections.Generic;
using LansaLix.Logging;

public static class CardTypeMethods {
    private static readonly Dictionary<CardType, string> cardTypeNames = new() {
	    { CardType.Spell, "Enum_CardType_Spell" },
	    { CardType.Monster, "Enum_CardType_Monster" },
	    { CardType.Blight, "Enum_CardType_Blight" },
	    { CardType.Junk, "Enum_CardType_Junk" },
	    { CardType.Equipment, "Enum_CardType_Equipment" },
	    { CardType.TrainRoomAttachment, "Enum_CardType_TrainRoom" }
    };

    private static readonly Dictionary<CardType, string> cardTypeCardText = new() {
	    { CardType.Spell, "Enum_CardType_Spell_CardText" },
	    { CardType.Monster, "Enum_CardType_Monster_CardText" },
	    { CardType.Blight, "Enum_CardType_Blight_CardText" },
	    { CardType.Junk, "Enum_CardType_Junk_CardText" },
	    { CardType.Equipment, "Enum_CardType_Equipment_CardText" },
	    { CardType.TrainRoomAttachment, "Enum_CardType_TrainRoom_CardText" }
    };
    
    /// <summary>
    /// Sort positions differ from declaration order: Equipment and train room attachments come
    /// before Blight and Junk.
    /// </summary>
    private static readonly Dictionary<CardType, int> cardTypeSortOrder = new() {
	    { CardType.Spell, 0 },
	    { CardType.Monster, 1 },
	    { CardType.Blight, 4 },
	    { CardType.Junk, 5 },
	    { CardType.Equipment, 2 },
	    { CardType.TrainRoomAttachment, 3 }
    };

    public static string GetLocalizedName(this CardType type) {
		if ( cardTypeNames.TryGetValue(type, out string localizationKey) ) {
			return localizationKey.Localize();
		}
		Log.Warning(LogGroups.Gameplay, $"Could not find localized name for CardType: {type}");
		return string.Empty;
	}

	public static string GetCardText(this CardType type) {
		if ( cardTypeCardText.TryGetValue(type, out string cardTextKey) ) {
			return cardTextKey.Localize();
		}
		Log.Warning(LogGroups.Gameplay, $"Could not find card text for CardType: {type}");
		return string.Empty;
	}
	
	public static int GetDeckScreenSortOrder(this CardType type) {
		if ( !cardTypeSortOrder.TryGetValue(type, out int sortOrder) ) {
			Log.Warning(LogGroups.Gameplay, $"Could not find sort order for CardType: {type}");
			// 999 is above every listed position (the highest is 5), so unknown types sort after
			// all known ones in ascending order.
			return 999;
		}
		return sortOrder;
	}
}
