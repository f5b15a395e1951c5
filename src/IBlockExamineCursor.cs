/// <summary>
/// Marks UI elements over which the examine cursor is not shown.
/// </summary>
public interface IBlockExamineCursor
{
}
