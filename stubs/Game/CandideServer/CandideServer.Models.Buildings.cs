// Stand-in for the game, not its code: a placed building's saved state.
namespace CandideServer.Models.Buildings;

public sealed class BuildingInstanceModel
{
    public Guid Id { get; set; }
    public string BuildingTypeId { get; set; } = "";
    public string? ConstructionId { get; set; }
    public Dictionary<string, string>? Parameters { get; set; }
    public Guid? StorageInventoryId { get; set; }
    public Guid? OutputInventoryId { get; set; }
}
