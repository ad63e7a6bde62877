// Stand-in for the game, not its code: the client's recipe look-up for crafting stations.
using System.Runtime.CompilerServices;

namespace Candide.GameModels.Managers;

public static class ItemRecipeManager
{
    /// <summary>
    /// Adds the player's recipes made at one of the stations, or, with no stations, those that
    /// need none.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetLocalPlayerRecipesForStation(HashSet<string> list, string[]? stationIds)
    {
        foreach (var recipe in GameState.ItemRecipes?.Recipes ?? new())
        {
            if (stationIds == null ? string.IsNullOrWhiteSpace(recipe.RequiredCraftingStation) : stationIds.Contains(recipe.RequiredCraftingStation))
                list.Add(recipe.Id);
        }
    }
}
