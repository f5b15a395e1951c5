/*
 * Builds localization keys for DialogueSpeed values by prefixing the enum name, and caches the
 * enum's values.
 */
namespace LansaLix
{
	public static class DialogueSpeedHelper
	{
		public static string GetLocKey( this DialogueSpeed dialogueSpeed )
		{
			return "Enum_DialogueSpeed_" + dialogueSpeed.ToString();
		}

		public static EnumValuesCache<DialogueSpeed> enumValues = new EnumValuesCache<DialogueSpeed>();
	}
}
