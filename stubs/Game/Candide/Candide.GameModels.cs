// Stand-in for the game, not its code: the client's game state.
using System.Runtime.CompilerServices;
using Candide.Utility;

namespace Candide.GameModels;

public static class GameState
{
    public static PlayerItemRecipes? ItemRecipes { get; set; }
    public static Dictionary<string, string>? WorldFlags { get; set; }

    /// <summary>
    /// Load stage 7 of a new game: the player starts with no recipes and no world flags.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetupNewGameState()
    {
        ItemRecipes = new PlayerItemRecipes();
        WorldFlags = new Dictionary<string, string>();
    }
}
