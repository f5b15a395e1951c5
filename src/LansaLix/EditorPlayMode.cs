/*
 * Play mode is reported as always active, because IsPlaying is hard-coded to true.
 */
namespace LansaLix
{
    public static class EditorPlayMode
    {
        public static bool IsPlaying { get { return true; } }
    }
}
