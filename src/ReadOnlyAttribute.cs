/*
 * Marker attribute with no members, for property drawers that check its type.
 */
using UnityEngine;

public class ReadOnlyAttribute : PropertyAttribute
{
}
