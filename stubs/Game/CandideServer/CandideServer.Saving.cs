// Stand-in for the game, not its code: loading a saved game.
using System.Runtime.CompilerServices;

namespace CandideServer.Saving;

public static class GameSaveManager
{
    /// <summary>
    /// Load stage 7 of a saved game: the server gets the save's run state. The stand-in keeps no
    /// saves, so the loaded run state holds no unlocked construction or work recipes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadGame(string saveName)
    {
        ServerRunState.UnlockedConstructionRecipes.Clear();
        ServerRunState.UnlockedWorkRecipes.Clear();
    }
}
