// Stand-in for the game, not its code: crafting stations and work recipes.
namespace Shared.Models.Crafting;

public sealed class CraftingStationData
{
    public string Id { get; set; } = "";
}

public sealed class WorkRecipeModel
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int LevelRequirement { get; set; }
}
