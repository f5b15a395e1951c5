/*
 * Exposes the serialized TrainRoomAttachmentDisplay and forwards HasRoomAbility to it, so the
 * property reads through the display on each access.
 */
using LansaLix;
using UnityEngine;

// Token: 0x02000326 RID: 806
public sealed class RoomAttachmentIconUI : MonoBehaviour, IGameUISubComponent
{
	public TrainRoomAttachmentDisplay GetAttachmentDisplay()
	{
		return this.attachmentDisplay;
	}

	public bool HasRoomAbility
	{
		get
		{
			return this.attachmentDisplay.HasRoomAbility;
		}
	}

	// Token: 0x040022FA RID: 8954
	[SerializeField]
	[AssertNotNull]
	[DoNotRecurseForUnitTest]
	private TrainRoomAttachmentDisplay attachmentDisplay;
}
