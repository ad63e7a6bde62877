// Stand-in for the game, not its code: a placed building in the simulation.
using CandideServer.Buildings.BuildingControllers;
using CandideServer.Models.Buildings;

namespace CandideServer.SimulationModels;

public sealed class BuildingSimulationModel
{
    public BuildingInstanceModel InstanceModel { get; set; } = new();
    public AbstractBuildingController? Controller { get; set; }
}
