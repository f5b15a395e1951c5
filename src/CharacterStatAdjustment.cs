/// <summary>
/// Holds additive attack and health deltas, and Add folds another adjustment's deltas into this one
/// field by field, doing nothing when given null.
/// </summary>
public class CharacterStatAdjustment
{
    public int attackAdjustment;
    public int healthAdjustment;

    public void Add(CharacterStatAdjustment other)
    {
        if(other != null)
        {
            attackAdjustment += other.attackAdjustment;
            healthAdjustment += other.healthAdjustment;
        }
    }
}
