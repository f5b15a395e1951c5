using UnityEngine;

// Token: 0x0200034E RID: 846
[ExecuteInEditMode]
[RequireComponent(typeof(RectTransform))]
public class ScreenAnchorForWorldObject : MonoBehaviour
{
	// Token: 0x06003395 RID: 13205 RVA: 0x000DECFC File Offset: 0x000DCEFC
	private void Start()
	{
		// Runs in edit mode too, so the world object follows this rect in the editor.
		this.Reposition();
	}

	// Token: 0x06003396 RID: 13206 RVA: 0x000DECFC File Offset: 0x000DCEFC
	private void OnRectTransformDimensionsChange()
	{
		this.Reposition();
	}

	// Token: 0x06003397 RID: 13207 RVA: 0x000DED04 File Offset: 0x000DCF04
	[ContextMenu("Reposition")]
	private void Reposition()
	{
		if (this.worldCamera && this.worldObject)
		{
			Vector3 position = base.transform.position;
			// The world object's depth from the camera is used so the point lands in its current plane.
			position.z = this.worldCamera.WorldToScreenPoint(this.worldObject.position).z;
			this.worldObject.position = this.worldCamera.ScreenToWorldPoint(position);
		}
	}

	// Token: 0x0400236E RID: 9070
	[SerializeField]
	private Camera worldCamera;

	// Token: 0x0400236F RID: 9071
	[SerializeField]
	private Transform worldObject;
}
