/*
 * Subclasses Unity's StandaloneInputModule; its Process override only calls the base
 * implementation.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class CustomStandaloneInputModule : StandaloneInputModule
{
    override public void Process() {
        base.Process();
    }
}
