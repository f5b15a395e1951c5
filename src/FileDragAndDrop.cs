/*
 * Unity component that only holds a DevConsole reference assigned in the inspector.
 */
using SickDev.CommandSystem;
using UnityEngine;

public sealed class FileDragAndDrop : MonoBehaviour
{
    [SerializeField]
    private DevConsole devConsole;
}
