// Stand-in for the game, not its code: the player's recipe list.
using Shared.Data;

namespace Candide.Utility;

public sealed class PlayerItemRecipes
{
    public List<ItemRecipe> Recipes { get; } = new();
}
