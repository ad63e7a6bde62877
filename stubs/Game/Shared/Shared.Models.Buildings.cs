// Stand-in for the game, not its code: building logistics and inventory kinds.
namespace Shared.Models.Buildings;

public readonly record struct BuildingLogisticsConfig(bool TakesItems, bool GivesItems)
{
    public static BuildingLogisticsConfig CraftingBuildingDefaultInput { get; } = new(true, false);
    public static BuildingLogisticsConfig ResourceAndItemProducingDefaultOutput { get; } = new(false, true);
}

public enum IOInventoryCreationType
{
    Storage,
    Resource
}
