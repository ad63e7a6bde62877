/*
 * Checks map registration, in which each map names a .cmx file, a .tmx file and an optional
 * content root whose doodad database is loaded with the map. WriteMap writes map files in the
 * format the tests read back, and WriteDatabase writes a root's doodad database as JSON. Server
 * tests run the stages and then inspect ServerWorldDataManager.WorldData, while the client test
 * loads worlds through WorldLoader on the graphics thread. A missing map is expected to fall back
 * to a stock world and to warn once per name.
 */
using System.Text.Json;
using Candide.Database.Doodad;
using Candide.World;
using CandideCreator.Shared.Models;
using CandideServer.Entities;
using CandideServer.World;
using Microsoft.Xna.Framework;
using RomesteadContentFramework.Api;
using Shared.Entity;
using Shared.Entity.Components;
using Shared.Models.MapCreator;
using Shared.Utility;
using Xunit;

namespace RomesteadContentFramework.Tests;

public sealed class MapTests : GameTests
{
    /// <summary>
    /// Created once per test class, so the doodads written to the database and the doodads placed
    /// in the world share the same base ids.
    /// </summary>
    private static readonly Guid Rock = Guid.NewGuid();
    private static readonly Guid Cliff = Guid.NewGuid();
    private static readonly Guid Flower = Guid.NewGuid();

    [Fact]
    public void ARegisteredMapIsBuiltOnTheServerWithItsDoodadsFromTheContentRoot()
    {
        var root = RegisterQuarry("test:quarry");
        var log = TestGame.Logged(TestGame.RunServerStages);

        var data = ServerWorldDataManager.WorldData["test:quarry"];
        Assert.Equal((4, 3), (data.TiledMap!.HorizontalTiles, data.TiledMap.VerticalTiles));
        // 4×3 tiles of 16 pixels span 64×48, and the maximum position is expected 0.1 short of
        // that on each axis: 63.9 and 47.9.
        Assert.Equal(new Vector2(63.9f, 47.9f), data.MaximumPosition);
        Assert.Equal((4, 3), (data.Tiles!.GetLength(0), data.Tiles.GetLength(1)));
        // All five doodads stay in the data, but only three produce spawn entries: the doodad with
        // an unloaded base and the one without extra data produce none.
        Assert.Equal(5, data.Data!.Doodads.Count);
        // The masks decide the spawn types: Interactable gives rock an interactable,
        // TerrainSegment with Interactable gives cliff a terrain segment, and flower's empty mask
        // gives a decoration.
        Assert.Equal(
            new[] { ServerEntitySpawnData.EntitySpawnType.Interactable, ServerEntitySpawnData.EntitySpawnType.TerrainSegment, ServerEntitySpawnData.EntitySpawnType.Decoration },
            data.EntitySpawnData.Select(spawn => spawn.SpawnType));
        // The rock placed at (10, 20, 5) spawns at (10, 5, 20), so y and z are swapped.
        Assert.Equal(new Vector3(10, 5, 20), data.EntitySpawnData[0].Position);
        Assert.Equal(1, data.ComplexEntitiesCount);
        var collision = Assert.Single(data.EntityTerrainGroup.Entries);
        // The rock's collision keeps its shape and mask 3 and is placed at x, y = 10, 5 with z 20.
        Assert.Equal((new Rectangle(0, 0, 8, 8), new Vector2(10, 5), 20f, 3), (collision.Shape, collision.Position, collision.Z, collision.CollisionGroupMask));
        Assert.Contains("Could not find base doodad 'doodads/test/rocks/lost'", log);

        var moss = Guid.NewGuid();
        // Registering the same id again, over a database rewritten to hold only moss, is expected
        // to replace the loaded doodad systems.
        WriteDatabase(root, new EntitySystem { Guid = moss, Name = "moss", Mask = new[] { (Component)0 } });
        RegisterQuarry("test:quarry", root);
        Assert.False(ServerEntityDataManager.EntitySystems.ContainsKey(Rock));
        Assert.True(ServerEntityDataManager.EntitySystems.ContainsKey(moss));
    }

    [Fact]
    public void AMissingCustomMapGetsTheStockFallbackWorldOnceWarnedPerName()
    {
        // Seeds the stock worlds used as fallbacks: the exterior for a missing registered map, and
        // the interior for mod:interior_shop.
        var exterior = new ServerWorldData { Name = "maps/building_exteriors/leatherworker_1" };
        var interior = new ServerWorldData { Name = "maps/interiors_new/leather_1" };
        ServerWorldDataManager.WorldData[exterior.Name] = exterior;
        ServerWorldDataManager.WorldData[interior.Name] = interior;
        RomesteadContent.Maps.Register("test:lost", TestGame.FilePath("lost.cmx"), TestGame.FilePath("lost.tmx"));
        var log = TestGame.Logged(() =>
        {
            TestGame.RunServerStages();
            Assert.Same(interior, ServerWorldDataManager.GetWorldDataOrNull("mod:interior_shop"));
            // Looked up twice, yet the warning for this name is expected only once.
            Assert.Same(interior, ServerWorldDataManager.GetWorldDataOrNull("mod:interior_shop"));
        });

        Assert.Same(exterior, ServerWorldDataManager.GetWorldDataOrNull("test:lost"));
        // A stock name with no world data returns null instead of a fallback.
        Assert.Null(ServerWorldDataManager.GetWorldDataOrNull("maps/stock_town"));
        Assert.Contains("because '" + TestGame.FilePath("lost.cmx") + "' does not exist", log);
        Assert.Single(log.Split('\n'), line => line.Contains("Missing custom map 'mod:interior_shop'."));
        // A blank id, a map path without .cmx, or a tile path without .tmx is refused with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => RomesteadContent.Maps.Register(" ", "a.cmx", "a.tmx"));
        Assert.Throws<ArgumentException>(() => RomesteadContent.Maps.Register("test:bad", "a.json", "a.tmx"));
        Assert.Throws<ArgumentException>(() => RomesteadContent.Maps.Register("test:bad", "a.cmx", "a.xml"));
    }

    [Fact]
    public void TheClientLoadsRegisteredMapsFallbacksAndLooseTexturesFromContentRoots()
    {
        RegisterQuarry("test:client_quarry");
        RomesteadContent.Maps.Register("test:client_lost", TestGame.FilePath("lost.cmx"), TestGame.FilePath("lost.tmx"));
        // Writes the exterior fallback as a real 2-wide map, which is why test:client_lost loads
        // with 2 tiles.
        WriteMap(TestGame.FilePath("maps/building_exteriors/leatherworker_1"), "maps/building_exteriors/leatherworker_1", new World(), 2, 2);
        WriteMap(TestGame.FilePath("maps/town"), "maps/town", new World { Terrains = { new Terrain() } }, 8, 8);
        var emptyRoot = TestGame.FilePath("roots/empty");
        var leafRoot = TestGame.FilePath("roots/leaf");
        RomesteadContent.Maps.Register("test:empty_root", options => { options.CmxPath = "e.cmx"; options.TmxPath = "e.tmx"; options.ContentRoot = emptyRoot; });
        RomesteadContent.Maps.Register("test:leaf_root", options => { options.CmxPath = "l.cmx"; options.TmxPath = "l.tmx"; options.ContentRoot = leafRoot; });

        TestGame.OnGraphicsThread(() =>
        {
            TestGame.SavePng(Path.Combine(leafRoot, "icons/leaf.png"), 2, 2, (x, y) => Color.Green);
            TestGame.SavePng(Path.Combine(leafRoot, "c:/icons/leaf.png"), 2, 2, (x, y) => Color.Green);
            // Loading the quarry on the client also fills DoodadDatabaseManager.Names from the
            // root's database.
            var quarry = WorldLoader.LoadWorld("test:client_quarry")!;
            Assert.Equal((4, 3, 5), (quarry.Map!.HorizontalTiles, quarry.Map.VerticalTiles, quarry.Doodads.Count));
            Assert.Equal(Rock, DoodadDatabaseManager.Names["rock"]);
            Assert.Equal(2, WorldLoader.LoadWorld("test:client_lost")!.Map!.HorizontalTiles);
            Assert.Equal(8, WorldLoader.LoadWorld("maps/town")!.Map!.HorizontalTiles);

            // The loose texture is found under the leaf root by its relative name.
            Assert.Equal("icons/leaf", CandideCreator.Shared.Content.TryLoadBackUpTexture("icons/leaf")!.Name);
            Assert.Null(CandideCreator.Shared.Content.TryLoadBackUpTexture("icons/acorn"));
            // A rooted name is expected to return null even though a file was written for it.
            Assert.Null(CandideCreator.Shared.Content.TryLoadBackUpTexture("c:/icons/leaf"));
        });
    }

    /// <summary>
    /// A 4×3 map with five doodads: a rock, a cliff and a flower from the content root's database,
    /// one whose base is not loaded, and one without extra data.
    /// </summary>
    private static string RegisterQuarry(string id, string? root = null)
    {
        if (root == null)
        {
            // The root is built from the id with ':' replaced by '_', so test:quarry becomes
            // test_quarry.
            root = TestGame.FilePath(id.Replace(':', '_'));
            WriteDatabase(root,
                new EntitySystem { Guid = Rock, Name = "rock", Mask = new[] { Component.Interactable }, CollisionComponent = new[] { new CollisionComponent { Shape = new Rectangle(0, 0, 8, 8), CollisionGroupMask = 3 } } },
                new EntitySystem { Guid = Cliff, Name = "cliff", Mask = new[] { Component.TerrainSegment | Component.Interactable } },
                new EntitySystem { Guid = Flower, Name = "flower", Mask = new[] { (Component)0 } });
            var world = new World
            {
                Terrains = { new Terrain { Bounds = new Rectangle(0, 0, 64, 48) } },
                Doodads = { Doodad(Rock, "rock", new Vector3(10, 20, 5)), Doodad(Cliff, "cliff", Vector3.One), Doodad(Flower, "flower", Vector3.Zero), Doodad(Guid.NewGuid(), "lost", Vector3.Zero), new WorldDoodad() },
                ExtraData = JsonSerializer.SerializeToElement(new List<(string, string)> { ("rocks", "doodads/test") }, StandInJson.Options)
            };
            // Writes quarry.tmx and quarry.cmx, which the registration below points to.
            WriteMap(Path.Combine(root, "quarry"), "quarry", world, 4, 3);
        }

        RomesteadContent.Maps.Register(id, options =>
        {
            options.CmxPath = Path.Combine(root, "quarry.cmx");
            options.TmxPath = Path.Combine(root, "quarry.tmx");
            options.ContentRoot = root;
        });
        return root;
    }

    private static WorldDoodad Doodad(Guid baseId, string name, Vector3 position) => new()
    {
        UniqueId = Guid.NewGuid(),
        Position = position,
        ExtraData = JsonSerializer.SerializeToElement(("rocks", "doodads/test", baseId, "doodads/test", "rocks", name), StandInJson.Options)
    };

    /// <summary>
    /// The database goes to doodads/test/rocks.cdb under the root, the same folder and name that
    /// the doodads' extra data refers to.
    /// </summary>
    private static void WriteDatabase(string root, params EntitySystem[] doodads)
    {
        Directory.CreateDirectory(Path.Combine(root, "doodads/test"));
        File.WriteAllText(Path.Combine(root, "doodads/test/rocks.cdb"), JsonSerializer.Serialize(doodads, StandInJson.Options));
    }

    /// <summary>
    /// The stand-in's map files: a .tmx with the map's size, and a .cmx that names the .tmx and then
    /// holds the world as JSON.
    /// </summary>
    private static void WriteMap(string pathWithoutExtension, string tmxName, World world, int width, int height)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(pathWithoutExtension)!);
        File.WriteAllText(pathWithoutExtension + ".tmx", $"<map width=\"{width}\" height=\"{height}\" tilewidth=\"16\" tileheight=\"16\"/>");
        using var writer = new BinaryWriter(File.Create(pathWithoutExtension + ".cmx"));
        // BinaryWriter.Write(string) writes the name with a length prefix. The world JSON that
        // follows is written as raw bytes without a length, so it runs to the end of the file.
        writer.Write(tmxName);
        writer.Write(JsonSerializer.SerializeToUtf8Bytes(world, StandInJson.Options));
    }
}
