// Stand-in for the PathCreation (Bezier path) plug-in's EndOfPathInstruction: what a point past either end of a path maps to.
namespace PathCreation
{
    public enum EndOfPathInstruction
    {
        Loop,
        Reverse,
        Stop
    }
}
