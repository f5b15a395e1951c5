/*
 * Empty MonoBehaviour; attached to a GameObject it adds no behaviour.
 */
using UnityEngine;

public class GamepadTestGUI : MonoBehaviour
{
}
