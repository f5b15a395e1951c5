/// <summary>
/// None is 0, then Same is 1, Better is 2 and Worse is 3, implicitly.
/// </summary>
public enum StatResultType
{
    None = 0,
    Same,
    Better,
    Worse
}
