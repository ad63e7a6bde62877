// Stand-in for the game, not its code: reads a .cdb doodad database (a JSON list of doodad bases).
using System.Text.Json;
using Candide.Database.Doodad;
using CandideCreator.Shared.Models;
using CandideCreator.Shared.Serialization;
using CandideServer.Entities;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Shared.Entity;
using Shared.Utility;

namespace CandideCreator.Shared.Storage;

public static class DoodadDatabaseReader
{
    /// <summary>
    /// Registers each doodad base as an entity system: in the client's tables when a graphics device
    /// is given, in the server's when not.
    /// </summary>
    public static DoodadDatabase? ReadDatabase(string path, GraphicsDevice? graphicsDevice, ContentManager? contentManager, CandideReflection? reflection)
    {
        var doodads = JsonSerializer.Deserialize<List<EntitySystem>>(File.ReadAllText(path), StandInJson.Options);
        if (doodads == null)
            return null;

        var database = new DoodadDatabase();
        foreach (var doodad in doodads)
        {
            database.GuidMap[doodad.Guid] = doodad;
            if (graphicsDevice == null)
            {
                ServerEntityDataManager.EntitySystems[doodad.Guid] = doodad;
                continue;
            }

            DoodadDatabaseManager.EntitySystems[doodad.Guid] = doodad;
            DoodadDatabaseManager.BaseDoodads[doodad.Guid] = doodad;
            DoodadDatabaseManager.Names[doodad.Name] = doodad.Guid;
        }

        return database;
    }
}
