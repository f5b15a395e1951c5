/*
 * Snaps this object's world position to another transform's position every frame, including in
 * edit mode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class FollowTransform : MonoBehaviour
{
    [SerializeField] Transform transformToFollow;

    protected void Update()
    {
        if ( isActiveAndEnabled && transformToFollow != null )
        {
            transform.position = transformToFollow.position;
        }
    }
}
