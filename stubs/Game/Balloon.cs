// Stand-in for the game's balloons (StressLevelZero.Props.Balloon): the colours a balloon gun fires.
namespace StressLevelZero.Props.Balloon
{
    public enum BalloonColor : byte { RED, BLUE, GREEN, YELLOW }
}
