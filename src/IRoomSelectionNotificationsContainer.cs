/*
 * A serializable, non-generic container type for IRoomSelectionNotifications with no members of
 * its own.
 */
using System;

[Serializable]
public class IRoomSelectionNotificationsContainer : IUnifiedContainer<IRoomSelectionNotifications>
{
}
