// Stand-in for the game, not its code: job, building type and building data.
using CandideServer.Buildings.BuildingControllers;
using CandideServer.SimulationModels;
using Shared.Models.Buildings;

namespace Shared.Data.DataModels;

public sealed class JobData
{
    public string Id { get; set; } = "";
    public string? MName { get; set; }
    public string? FName { get; set; }
    public string? Icon { get; set; }
    public int[]? MaxLevelUpgradeSteps { get; set; }
}

public sealed class BuildingTypeData
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public Func<BuildingSimulationModel, AbstractBuildingController>? CreateController { get; set; }
}

public sealed class BuildingData
{
    public string Id { get; set; } = "";
    public string BuildingTypeId { get; set; } = "";
    public BuildingLogisticsConfig? Input { get; set; }
    public BuildingLogisticsConfig? Output { get; set; }
}
