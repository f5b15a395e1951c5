/// <summary>
/// Game mode dialog that keeps the base dialog behaviour unchanged.
/// </summary>
public class TrainCustomizationOptionsDialog : GameModeOptionsDialog
{
}
