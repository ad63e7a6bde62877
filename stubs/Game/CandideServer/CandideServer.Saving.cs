// Stand-in for the game, not its code: loading a saved game.
using System.Runtime.CompilerServices;

namespace CandideServer.Saving;

public static class GameSaveManager
{
    /// <summary>
    /// Load stage 7 of a saved game. The stand-in keeps no saves, so nothing is read.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadGame(string saveName)
    {
    }
}
