/*
 * Shows exactly one object from the list and hides the rest; the index is clamped, so with one
 * object both true and false show it.
 */
using UnityEngine;
using System.Collections.Generic;

public class GameObjectSwapper : MonoBehaviour
{
    [SerializeField]
    private List<GameObject> gameObjects = default;

    public void SetAlternativeState(bool alternative)
    {
        SetState(alternative ? 1 : 0);
    }

    public void SetState(int index)
    {
        index = Mathf.Clamp(index, 0, gameObjects.Count - 1);

        for (int a = 0; a < gameObjects.Count; a++)
        {
            gameObjects[a].SetActive(a == index);
        }
    }
}
