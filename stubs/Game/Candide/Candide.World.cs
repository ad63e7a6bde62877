// Stand-in for the game, not its code: the client's world loading from the content folder.
using System.Runtime.CompilerServices;
using System.Xml;
using CandideCreator.Shared.Serialization;
using CandideCreator.Shared.Tiled;

namespace Candide.World;

public static class ExteriorWorldData
{
    public static readonly Dictionary<string, CandideCreator.Shared.Models.World> LoadedWorlds = new();
}

public static class WorldLoader
{
    /// <summary>
    /// Reads "mapName.cmx" under the content folder: the .tmx name, then the world; the world's map
    /// is read from that .tmx.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CandideCreator.Shared.Models.World? LoadWorld(string mapName)
    {
        using var reader = new BinaryReader(File.OpenRead(Path.Join(Globals.ContentPath, mapName + ".cmx")));
        var tmxPath = Path.Join(Globals.ContentPath, reader.ReadString() + ".tmx");
        var world = new CandideDeserializer(Globals.GraphicsDevice, Globals.ContentManager)
            .Deserialize<CandideCreator.Shared.Models.World>(Globals.Reflection!, reader.BaseStream, false);
        if (world == null)
            return null;

        var document = new XmlDocument();
        document.Load(tmxPath);
        world.Map = new TiledMapParser(Globals.ContentManager!).ParseXml(document, Globals.GraphicsDevice!);
        return world;
    }
}
