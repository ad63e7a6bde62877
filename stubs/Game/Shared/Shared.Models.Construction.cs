// Stand-in for the game, not its code: constructions and the building catalog's models.
using Microsoft.Xna.Framework;

namespace Shared.Models.Construction;

public enum ConstructionType
{
    Permanent = 1
}

public sealed class ConstructionMaterialsAggregate
{
}

public sealed class ConstructionSpaceInfo
{
    public Rectangle[]? Areas { get; set; }
}

public sealed class ConstructionModel
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? IconId { get; set; }
    public ConstructionType Type { get; set; }
    public string? SpawnedId { get; set; }
    public string? UpgradeForId { get; set; }
    public int UpgradeLevel { get; set; }
    public ConstructionSpaceInfo? ConstructionSpaceInfo { get; set; }
    public ConstructionMaterialsAggregate? ConstructionMaterialsRequirement { get; set; }
}

public sealed class ConstructionsGroupData
{
    public string Id { get; set; } = "";
    public string[]? ConstructionIds { get; set; }
}

public sealed class ConstructionResourceDataModel
{
    public string Id { get; set; } = "";
}
