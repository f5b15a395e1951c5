/*
 * Instantiates a story background frame under this object and raises its key art parent above its
 * siblings; Reset destroys every child and forgets the frame.
 */
using UnityEngine;

public sealed class StoryEventAssetController : MonoBehaviour
{
    private StoryEventAssetFrame currentStoryAsset;

    public void Setup(StoryEventAssetFrame backgroundPrefab)
    {
        currentStoryAsset = Instantiate(backgroundPrefab.gameObject, transform).GetComponent<StoryEventAssetFrame>();
        currentStoryAsset.KeyArtParent.transform.SetAsLastSibling();
    }

    public void Reset()
    {
        foreach (Transform child in transform)
        {
            Destroy(child.gameObject);
        }

        currentStoryAsset = null;
    }
}
