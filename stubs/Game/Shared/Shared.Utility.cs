// Stand-in for the game, not its code: the JSON settings of the stand-in's own map and doodad files.
using System.Text.Json;

namespace Shared.Utility;

public static class StandInJson
{
    /// <summary>
    /// Fields are included so that MonoGame vectors and value tuples round-trip.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new() { IncludeFields = true };
}
