// Stand-in for the game, not its code: the server's game state, globals and run state.
using System.Diagnostics.CodeAnalysis;
using CandideCreator.Shared.Serialization;
using CandideServer.Data.DataObjects.Jobs;
using CandideServer.SimulationModels;
using Shared.Models.Items;

namespace CandideServer;

public static class ServerGameState
{
    public static readonly Dictionary<Guid, BuildingSimulationModel> Buildings = new();
    public static readonly Dictionary<Guid, JobModel> Jobs = new();
    public static readonly Dictionary<Guid, SharedInventoryModel> Inventories = new();

    public static bool TryGetInventory(Guid id, [NotNullWhen(true)] out SharedInventoryModel? inventory) => Inventories.TryGetValue(id, out inventory);
}

public static class ServerGlobals
{
    public static CandideReflection? Reflection { get; set; }
}

/// <summary>
/// What the running game has unlocked.
/// </summary>
public static class ServerRunState
{
    public static readonly HashSet<string> UnlockedConstructionRecipes = new();
    public static readonly HashSet<(string JobId, string RecipeId)> UnlockedWorkRecipes = new();
}
