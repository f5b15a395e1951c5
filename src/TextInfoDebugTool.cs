/*
 * Empty component that runs in edit mode; it has no behaviour.
 */
using UnityEngine;

[ExecuteInEditMode]
public class TextInfoDebugTool : MonoBehaviour
{
   
}
