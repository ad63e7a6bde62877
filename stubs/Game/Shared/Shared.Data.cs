// Stand-in for the game, not its code: the shared content tables and the shared load stage.
using System.Runtime.CompilerServices;
using Shared.Data.DataModels;
using Shared.Models.Construction;
using Shared.Models.Crafting;
using Shared.Models.Items;
using Shared.Models.Shops;
using Shared.Models.Spells;

namespace Shared.Data;

public static class SharedDataSetup
{
    /// <summary>
    /// Load stage 1. The stand-in holds no stock content, so the tables stay as the host left them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Setup()
    {
    }
}

public sealed class ItemRecipe
{
    public string Id { get; set; } = "";
    public string? RequiredCraftingStation { get; set; }
}

public static class ItemDataBase
{
    public static readonly Dictionary<string, ItemData> DataMap = new();

    public static void AddItems(List<ItemData> items) => items.ForEach(item => DataMap.Add(item.Id, item));

    public static ItemData? GetItemDataOrNull(string id) => DataMap.GetValueOrDefault(id);
}

public static class ItemRecipeDataBase
{
    public static readonly Dictionary<string, ItemRecipe> ItemRecipeDataMap = new();

    public static void AddItemRecipes(List<ItemRecipe> recipes) => recipes.ForEach(recipe => ItemRecipeDataMap.Add(recipe.Id, recipe));

    public static ItemRecipe? GetItemRecipeOrNull(string id) => ItemRecipeDataMap.GetValueOrDefault(id);
}

public static class ShopDataBase
{
    public static readonly Dictionary<string, Shop> ShopDataMap = new();

    public static void AddData(List<Shop> shops) => shops.ForEach(shop => ShopDataMap.Add(shop.Id, shop));

    public static Shop? GetShopOrNull(string id) => ShopDataMap.GetValueOrDefault(id);
}

public static class SpellDataBase
{
    public static readonly Dictionary<string, SpellDataModel> DataMap = new();

    public static void AddData(List<SpellDataModel> spells) => spells.ForEach(spell => DataMap.Add(spell.Id, spell));
}

public static class JobDataBase
{
    public static readonly Dictionary<string, JobData> DataMap = new();
    public static readonly Dictionary<string, JobData> JobsPartOfCitizenGeneration = new();

    public static void AddJobs(List<JobData> jobs)
    {
        foreach (var job in jobs)
        {
            DataMap.Add(job.Id, job);
            JobsPartOfCitizenGeneration.Add(job.Id, job);
        }
    }
}

public static class BuildingTypeDataBase
{
    public static readonly Dictionary<string, BuildingTypeData> DataMap = new();

    public static void AddBuildingTypes(List<BuildingTypeData> buildingTypes) => buildingTypes.ForEach(type => DataMap.Add(type.Id, type));
}

public static class BuildingDataBase
{
    public static readonly Dictionary<string, BuildingData> BuildingDataMap = new();

    public static void AddBuildings(List<BuildingData> buildings) => buildings.ForEach(building => BuildingDataMap.Add(building.Id, building));
}

public static class ConstructionDataBase
{
    private static readonly ConstructionModel Missing = new() { Id = "missing" };

    public static readonly Dictionary<string, ConstructionModel> DataMap = new();
    public static readonly Dictionary<string, List<ConstructionModel>> UpgradeMap = new();

    /// <summary>
    /// An upgrade is also listed under the construction it upgrades.
    /// </summary>
    public static void AddConstructions(List<ConstructionModel> constructions)
    {
        foreach (var construction in constructions)
        {
            DataMap.Add(construction.Id, construction);
            if (string.IsNullOrWhiteSpace(construction.UpgradeForId))
                continue;

            if (!UpgradeMap.TryGetValue(construction.UpgradeForId, out var upgrades))
                UpgradeMap[construction.UpgradeForId] = upgrades = new List<ConstructionModel>();
            upgrades.Add(construction);
        }
    }

    public static ConstructionModel? GetConstructionOrNull(string id) => DataMap.GetValueOrDefault(id);

    public static ConstructionModel GetConstructionOrMissing(string? id) => id != null && DataMap.TryGetValue(id, out var construction) ? construction : Missing;
}

public static class ConstructionsGroupDataBase
{
    public static readonly Dictionary<string, ConstructionsGroupData> ConstructionsGroupDataMap = new();

    public static void AddData(List<ConstructionsGroupData> groups) => groups.ForEach(group => ConstructionsGroupDataMap.Add(group.Id, group));
}

public static class ConstructionResourcesDataBase
{
    public static readonly Dictionary<string, ConstructionResourceDataModel> DataMap = new();

    public static void AddConstructionMaterials(List<ConstructionResourceDataModel> resources) => resources.ForEach(resource => DataMap.Add(resource.Id, resource));
}

public static class CraftingStationDataBase
{
    public static readonly Dictionary<string, CraftingStationData> DataMap = new();

    public static void AddCraftingStations(List<CraftingStationData> stations) => stations.ForEach(station => DataMap.Add(station.Id, station));
}
