// Stand-in for the Unity.Mathematics package's math functions (only those the game calls).
namespace Unity.Mathematics
{
    public static class math
    {
        public static int abs(int x) => x < 0 ? -x : x;
    }
}
