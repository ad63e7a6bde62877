// Host example: does the part of the mod loader and of the game, and no more. It makes the graphics
// device, loads the framework and every plug-in of a folder, runs the game's load stages and new
// days, then prints what the game's tables hold.
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.NET.Common;
using Candide;
using CandideCreator.Shared.Models;
using CandideCreator.Shared.Serialization;
using CandideServer;
using CandideServer.DataSystem;
using CandideServer.ServerSystems;
using Microsoft.Xna.Framework;

if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: Host <plug-in folder> [--days N]");
    return 2;
}

var pluginFolder = Path.GetFullPath(args[0]);
if (!Directory.Exists(pluginFolder))
{
    Console.Error.WriteLine($"Plug-in folder '{pluginFolder}' does not exist.");
    return 1;
}

var daysIndex = Array.IndexOf(args, "--days");
var days = daysIndex >= 0 && daysIndex + 1 < args.Length ? int.Parse(args[daysIndex + 1]) : 0;

// The game's graphics device and its client and server globals.
using var game = new Game();
((IGraphicsDeviceManager)new GraphicsDeviceManager(game)).CreateDevice();
var reflection = new CandideReflection();
reflection.Configure<WorldDoodad>().SetExtraDataType<(string, string, Guid, string, string, string)>();
reflection.Configure<World>().SetExtraDataType<List<(string DoodadName, string Path)>>();
Globals.GraphicsDevice = game.GraphicsDevice;
Globals.ContentManager = game.Content;
Globals.ContentPath = Path.Join(AppContext.BaseDirectory, "Content");
Globals.Reflection = ServerGlobals.Reflection = ServerDataSystem.Reflection = reflection;

// Like the mod loader: the framework first, then each [BepInPlugin] class of the folder's .dll files.
// A .dll that the host already has (the framework, the stand-ins) is used from the host.
var plugins = new List<Type> { typeof(RomesteadContentFramework.RomesteadContentFramework) };
foreach (var file in Directory.GetFiles(pluginFolder, "*.dll").Order())
{
    var assembly = File.Exists(Path.Join(AppContext.BaseDirectory, Path.GetFileName(file)))
        ? Assembly.Load(Path.GetFileNameWithoutExtension(file))
        : Assembly.LoadFrom(file);
    plugins.AddRange(assembly.GetTypes().Where(type =>
        typeof(BasePlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null && !plugins.Contains(type)));
}

foreach (var plugin in plugins)
    ((BasePlugin)Activator.CreateInstance(plugin)!).Load();

// Like the game: the load stages in order, then the new days.
Shared.Data.SharedDataSetup.Setup();
CandideServer.Data.SharedDataSetups.SharedDataSetup.SharedSetup();
CandideServer.Data.ServerDataSetups.ServerDataSetup.Setup();
CandideServer.World.ServerWorldDataManager.LoadMapFiles();
Candide.Data.ClientDataSetup.SetupClientData();
Shared.Text.LocalizationManager.SetLocalization("en");
Candide.GameModels.GameState.SetupNewGameState();
for (var day = 0; day < days; day++)
{
    TimeServerSystem.Day++;
    CandideServer.Simulations.TownServerSystem.OnNewDay();
}

// Every game table that holds anything, with its ids.
foreach (var type in typeof(Globals).Assembly.GetTypes().OrderBy(type => type.FullName))
{
    foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
    {
        if (field.GetValue(null) is not IEnumerable table)
            continue;

        var ids = (table is IDictionary dictionary ? dictionary.Keys : table).Cast<object>().ToList();
        if (ids.Count > 0)
            Console.WriteLine($"{type.Name}.{field.Name}: {string.Join(", ", ids)}");
    }
}

return 0;
