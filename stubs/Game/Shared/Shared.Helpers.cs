// Stand-in for the game, not its code: cast arguments, world-flag reading and vector helpers.
using System.Globalization;
using Microsoft.Xna.Framework;

namespace Shared.Helpers;

public sealed class CastSpellArgs
{
}

/// <summary>
/// World flags are names with string values; a flag that is not set reads as 0.
/// </summary>
public static class WorldFlagsHelper
{
    public static bool HasFlag(Dictionary<string, string> flags, string flagName) => flags.ContainsKey(flagName);

    public static int GetIntValue(Dictionary<string, string> flags, string flagName)
        => flags.TryGetValue(flagName, out var value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;

    public static float GetFloatValue(Dictionary<string, string> flags, string flagName)
        => flags.TryGetValue(flagName, out var value) && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;
}

public static class VectorExtensions
{
    /// <summary>
    /// Swaps the map maker's y and z axes: (x, y, z) becomes (x, z, y).
    /// </summary>
    public static Vector3 ToXzy(this Vector3 vector) => new(vector.X, vector.Z, vector.Y);

    public static Vector2 ToVector2(this Vector3 vector) => new(vector.X, vector.Y);
}
