/*
 * Adds a MonoBehaviour extension that creates a CoroutineController, starts the given routine on
 * that behaviour through it, and returns the controller.
 */
using System.Collections;
using UnityEngine;



namespace LansaLix
{
    public static class CoroutineControllerExtensions
    {
        public static CoroutineController StartCoroutineController(this MonoBehaviour monoBehaviour,
                                                                   IEnumerator routine)
        {
            var controller = new CoroutineController();
            controller.StartCoroutine(monoBehaviour, routine);
            return controller;
        }
    }
}
