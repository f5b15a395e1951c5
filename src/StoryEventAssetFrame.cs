/*
 * Exposes a frame's key art container, forwards BeginEvent and OpenDoor to StoryEventScreen's
 * static signals, and Reset destroys all key art children.
 */
using UnityEngine;

public sealed class StoryEventAssetFrame : MonoBehaviour
{
    [SerializeField] private GameObject _keyArtParent;

    public GameObject KeyArtParent => _keyArtParent;

    public void BeginEvent()
    {
        StoryEventScreen.OnBeginEvent.Dispatch();
    }

    public void OpenDoor()
    {
        StoryEventScreen.OnDoorOpenEvent.Dispatch();
    }

    public void Reset()
    {
        foreach (Transform child in _keyArtParent.transform)
        {
            Destroy(child.gameObject);
        }
    }
}
