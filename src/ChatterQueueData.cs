/*
 * Holds a chatter expression type together with a character state, both set in the constructor.
 */
using UnityEngine;

public class ChatterQueueData
{
    public ChatterExpressionType type;
    public CharacterState character;

    public ChatterQueueData(ChatterExpressionType type, CharacterState character)
    {
        this.type = type;
        this.character = character;
    }
}
