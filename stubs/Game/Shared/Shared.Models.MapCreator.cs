// Stand-in for the game, not its code: the parts of a map maker's world that the server reads.
using Microsoft.Xna.Framework;

namespace Shared.Models.MapCreator;

public sealed class Terrain
{
    public Rectangle Bounds { get; set; }
}

public sealed class TransportBox
{
    public Vector3 MinCorner { get; set; }
    public Vector3 MaxCorner { get; set; }
}

public sealed class TransportNode
{
    public TransportBox Box { get; set; } = new();
}

public sealed class ControllerParameters
{
    public Dictionary<string, string> Dictionary { get; set; } = new();
}
