/*
 * A serializable, sealed, non-generic container type for IScreen with no members of its own.
 */
using System;

[Serializable]
public sealed class IScreenContainer : IUnifiedContainer<IScreen>
{
}
