/// <summary>
/// Holds one ClassData reference for the inspector; Reset sets it back to null.
/// </summary>
public class InkStateData
{
    public ClassData classData;

    public void Reset()
    {
        classData = null;
    }
}
