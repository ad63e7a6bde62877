// Stand-in for the game, not its code: the town's daily update.
using System.Runtime.CompilerServices;

namespace CandideServer.Simulations;

public static class TownServerSystem
{
    /// <summary>
    /// Stage 8, each new day, after the host has advanced TimeServerSystem.Day. The stand-in's town
    /// has no daily work of its own.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnNewDay()
    {
    }
}
