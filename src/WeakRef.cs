/// <summary>
/// A shared handle on an object that can go away. The object hands out its one WeakRef (see
/// IHasWeakRef), sets it when it comes alive and clears it when it is destroyed, so every holder
/// sees null from then on, and compares equal to null.
/// </summary>
public sealed class WeakRef<T> where T : IHasWeakRef<T>
{
    private T _ref;

    public T Ref => _ref;

    public void Set(T target)
    {
        _ref = target;
    }

    public void Clear()
    {
        _ref = default(T);
    }

    internal bool IsAlive()
    {
        return _ref != null;
    }

    public static implicit operator WeakRef<T>(T target)
    {
        return target == null ? null : target.GetWeakReference();
    }

    public static bool operator ==(WeakRef<T> a, WeakRef<T> b)
    {
        bool aGone = ReferenceEquals(a, null) || !a.IsAlive();
        bool bGone = ReferenceEquals(b, null) || !b.IsAlive();
        if (aGone || bGone)
            return aGone && bGone;
        return ReferenceEquals(a._ref, b._ref) || a._ref.Equals(b._ref);
    }

    public static bool operator !=(WeakRef<T> a, WeakRef<T> b)
    {
        return !(a == b);
    }

    public override bool Equals(object obj)
    {
        return obj is WeakRef<T> other && this == other;
    }

    public override int GetHashCode()
    {
        return _ref == null ? 0 : _ref.GetHashCode();
    }

    public override string ToString()
    {
        return _ref == null ? "null" : _ref.ToString();
    }
}
