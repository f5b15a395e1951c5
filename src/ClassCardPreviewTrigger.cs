/*
 * Marks a class card area as a preview trigger, flagged as the main class or not.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.EventSystems;

public class ClassCardPreviewTrigger : MonoBehaviour, IGameUISubComponent
{
    [SerializeField]
    public bool isMainClass;
}
