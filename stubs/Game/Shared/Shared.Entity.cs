// Stand-in for the game, not its code: an entity in the world and a base entity's components.
using Shared.Entity.Components;

namespace Shared.Entity;

public sealed class EntityWrapper
{
}

/// <summary>
/// A doodad base as a doodad database lists it: its components and collision, one entry each for
/// the base entity.
/// </summary>
public sealed class EntitySystem
{
    public Guid Guid { get; set; }
    public string Name { get; set; } = "";
    public Component[] Mask { get; set; } = Array.Empty<Component>();
    public CollisionComponent[] CollisionComponent { get; set; } = Array.Empty<CollisionComponent>();
}
