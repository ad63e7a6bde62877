// Stand-in for the game, not its code: the server's content tables.
using CandideServer.Citizens.Base;
using CandideServer.Data.DataModels;
using Shared.Models.Crafting;

namespace CandideServer.Database;

public static class ServerSpellTypesDataBase
{
    public static readonly Dictionary<string, ServerSpellTypeData> ServerSpellTypeDataMap = new();

    public static void AddSpellTypes(List<ServerSpellTypeData> spellTypes) => spellTypes.ForEach(type => ServerSpellTypeDataMap.Add(type.Id, type));
}

public static class ServerDropTablesDataBase
{
    public static readonly Dictionary<string, ServerDropTableData> ServerDropTableDataMap = new();

    public static void AddDropTables(List<ServerDropTableData> dropTables) => dropTables.ForEach(table => ServerDropTableDataMap.Add(table.Id, table));

    public static ServerDropTableData? GetDropTableItemListOrNull(string id) => ServerDropTableDataMap.GetValueOrDefault(id);
}

public static class WorkRecipeDataBase
{
    public static readonly Dictionary<string, WorkRecipeModel> DataMap = new();

    public static void AddRecipes(List<WorkRecipeModel> recipes) => recipes.ForEach(recipe => DataMap.Add(recipe.Id, recipe));
}

public sealed class WorkRecipeGroupData
{
    public string Id { get; set; } = "";
    public string[] RecipeIds { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Work recipe groups, under "job:level" ids, list the recipes a job offers at that level.
/// </summary>
public static class WorkRecipeGroupDataBase
{
    public static readonly Dictionary<string, WorkRecipeGroupData> DataMap = new();

    public static void AddRecipeGroups(List<WorkRecipeGroupData> groups) => groups.ForEach(group => DataMap.Add(group.Id, group));

    public static WorkRecipeGroupData? GetRecipesOrNull(string id) => DataMap.GetValueOrDefault(id);
}

/// <summary>
/// The citizen controllers of the game's own jobs, by job id; the stand-in has none of its own.
/// </summary>
public static class CitizenControllerDataBase
{
    public static readonly Dictionary<string, AbstractCitizenController> ControllerDataMap = new();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static AbstractCitizenController? GetControllerOrNullForJob(string jobId) => ControllerDataMap.GetValueOrDefault(jobId);
}
