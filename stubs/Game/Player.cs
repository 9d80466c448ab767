// Stand-in for the game's namespaces the mod imports and takes nothing from (StressLevelZero.Player,
// StressLevelZero.Extensions): each holds a type only so that it exists.
namespace StressLevelZero.Player
{
    internal static class Namespace { }
}

namespace StressLevelZero.Extensions
{
    internal static class Namespace { }
}
