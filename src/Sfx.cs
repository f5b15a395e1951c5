/// <summary>
/// Sound cue names that game code plays by constant rather than by a literal.
/// </summary>
public static class Sfx
{
    public const string UI_Event_TrainStop = "UI_Event_TrainStop";
    public const string UI_Event_TrainStart = "UI_Event_TrainStart";
    public const string UI_Event_WriteScribble = "UI_Event_WriteScribble";
}
