/*
 * Serialized score modifier that adjusts a value by adding, multiplying or adding a percentage.
 */
using System;

[Serializable]
public class ScoreModifierData
{
    public enum Function
    {
        Add,
        Multiply,
        AddPercent,
    }

    public float scoreValue;
    public Function function;

    public float ApplyTo(float value)
    {
        // A zero scoreValue leaves the value unchanged for every function, Multiply included.
        if (scoreValue == 0f)
        {
            return value;
        }
        if (function == Function.Add)
        {
            return value + scoreValue;
        }
        if (function == Function.Multiply)
        {
            return value * scoreValue;
        }
        
        // AddPercent: a scoreValue of 0.25 turns 100 into 125.
        return value * (1f + scoreValue);
    }
}
