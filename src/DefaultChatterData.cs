using System;

/// <summary>
/// The chatter a team's characters fall back to when they have none of their own.
/// </summary>
[Serializable]
public sealed class DefaultChatterData
{
    public Team.Type team;
    public CharacterChatterData chatterData;
}
