// Stand-in for the game's common types (StressLevelZero): which hand is meant.
namespace StressLevelZero
{
    public enum Handedness : byte
    {
        UNDEFINED = 0,
        LEFT = 1,
        RIGHT = 2
    }
}
