/*
 * Concrete serializable class that fixes IUnifiedContainer's type argument to
 * ICharacterNotifications.
 */
using System;

[Serializable]
public class ICharacterNotificationsContainer : IUnifiedContainer<ICharacterNotifications>
{
}
