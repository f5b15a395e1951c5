/*
 * Concrete serializable class that fixes IUnifiedContainer's type argument to IDeckNotifications.
 */
using System;

[Serializable]
public class IDeckNotificationsContainer : IUnifiedContainer<IDeckNotifications>
{
}
