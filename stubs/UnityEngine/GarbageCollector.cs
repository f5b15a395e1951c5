// Stand-in for the Unity engine's UnityEngine.Scripting.GarbageCollector: the mode is kept; .NET's collector runs either way.
namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode
        {
            Disabled,
            Enabled,
            Manual,
        }

        public static Mode GCMode { get; set; } = Mode.Enabled;
    }
}
