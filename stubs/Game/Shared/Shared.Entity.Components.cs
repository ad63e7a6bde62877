// Stand-in for the game, not its code: entity component flags and the collision component.
using Microsoft.Xna.Framework;

namespace Shared.Entity.Components;

[Flags]
public enum Component
{
    TerrainSegment = 1,
    Interactable = 2
}

public static class ComponentExtensions
{
    public static bool HasFlags(this Component mask, Component flags) => (mask & flags) == flags;
}

public sealed class CollisionComponent
{
    public Rectangle Shape { get; set; }
    public int CollisionGroupMask { get; set; }
}
