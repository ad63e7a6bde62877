// Stand-in for the game, not its code: decorations and their table.
namespace Shared.Data.Decorations;

public sealed class DecorationData
{
    public string Id { get; set; } = "";
}

public static class DecorationsDataBase
{
    public static readonly Dictionary<string, DecorationData> DecorationDataMap = new();

    public static void AddData(List<DecorationData> decorations) => decorations.ForEach(decoration => DecorationDataMap.Add(decoration.Id, decoration));
}
