// Stand-in for the game, not its code: furniture and its table.
namespace Shared.Data.Furniture;

public sealed class FurnitureData
{
    public string Id { get; set; } = "";
    public string? DescriptionKey { get; set; }
    public int[]? Rotations { get; set; }
}

public static class FurnitureDataBase
{
    public static readonly Dictionary<string, FurnitureData> DataMap = new();

    public static void AddData(List<FurnitureData> furniture) => furniture.ForEach(entry => DataMap.Add(entry.Id, entry));
}
