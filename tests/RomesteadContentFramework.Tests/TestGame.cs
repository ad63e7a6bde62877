// Test helper: starts the plug-in once per test run the way the mod loader does, captures the log
// and runs graphics work on the one thread that owns the MonoGame device.
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using BepInEx;
using BepInEx.NET.Common;
using Candide;
using Candide.Data;
using CandideCreator.Shared.Models;
using CandideCreator.Shared.Serialization;
using CandideServer;
using CandideServer.DataSystem;
using Microsoft.Xna.Framework;
using RomesteadContentFramework.Api;
using Shared.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RomesteadContentFramework.Tests;

/// <summary>
/// A mod that registers content in its Load(), before the game's load stages run.
/// </summary>
[BepInPlugin("tests.early_mod", "Early test mod", "1.0.0")]
public sealed class EarlyMod : BasePlugin
{
    public const string ItemId = "test:early_item";
    public const string IconId = "test:early_icon";

    public override void Load()
    {
        RomesteadContent.Items.Register(ItemId, "Early item", item => item.MaxStackSize = 5);
        RomesteadContent.Icons.RegisterPng(IconId, TestGame.FilePath("early_icon.png"));
    }
}

public abstract class GameTests
{
    protected GameTests()
    {
        TestGame.EnsureStarted();
    }
}

public static class TestGame
{
    private static readonly StringWriter Log = new();
    private static readonly Lazy<bool> Started = new(Start);
    private static readonly BlockingCollection<Action> GraphicsWork = new();
    private static readonly Lazy<Thread> GraphicsThread = new(StartGraphicsThread);

    public static string Folder { get; } = Directory.CreateTempSubdirectory("rcf-tests-").FullName;
    public static bool EarlyItemMissingBeforeStages { get; private set; }
    public static string LogText => Log.ToString();

    public static void EnsureStarted() => _ = Started.Value;

    public static string FilePath(string name) => Path.Combine(Folder, name);

    /// <summary>
    /// Returns what was logged while the action ran.
    /// </summary>
    public static string Logged(Action action)
    {
        var start = Log.GetStringBuilder().Length;
        action();
        return Log.GetStringBuilder().ToString(start, Log.GetStringBuilder().Length - start);
    }

    /// <summary>
    /// The game's load stages in order, from shared data to a new game, less the client stage, which
    /// RunClientStage runs on the graphics thread.
    /// </summary>
    public static void RunServerStages()
    {
        SharedDataSetup.Setup();
        CandideServer.Data.SharedDataSetups.SharedDataSetup.SharedSetup();
        CandideServer.Data.ServerDataSetups.ServerDataSetup.Setup();
        CandideServer.World.ServerWorldDataManager.LoadMapFiles();
        Shared.Text.LocalizationManager.SetLocalization("en");
        Candide.GameModels.GameState.SetupNewGameState();
    }

    public static void RunClientStage() => OnGraphicsThread(ClientDataSetup.SetupClientData);

    /// <summary>
    /// MonoGame answers graphics calls only on the thread that made the device, so every call that
    /// may touch a texture runs here.
    /// </summary>
    public static void OnGraphicsThread(Action action)
    {
        _ = GraphicsThread.Value;
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        GraphicsWork.Add(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                done.Set();
            }
        });
        Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "The graphics thread did not answer.");
        if (error != null)
            ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Writes a PNG whose pixels the function gives; call it on the graphics thread.
    /// </summary>
    public static void SavePng(string path, int width, int height, Func<int, int, Color> pixel)
    {
        var texture = new Microsoft.Xna.Framework.Graphics.Texture2D(Globals.GraphicsDevice, width, height);
        texture.SetData(Enumerable.Range(0, width * height).Select(i => pixel(i % width, i / width)).ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var file = File.Create(path);
        texture.SaveAsPng(file, width, height);
    }

    private static bool Start()
    {
        Console.SetOut(TextWriter.Synchronized(Log));
        var reflection = new CandideReflection();
        reflection.Configure<WorldDoodad>().SetExtraDataType<(string, string, Guid, string, string, string)>();
        reflection.Configure<World>().SetExtraDataType<List<(string DoodadName, string Path)>>();
        Globals.Reflection = ServerGlobals.Reflection = ServerDataSystem.Reflection = reflection;
        Globals.ContentPath = Folder;

        ((BasePlugin)Activator.CreateInstance(typeof(RomesteadContentFramework))!).Load();
        new EarlyMod().Load();
        EarlyItemMissingBeforeStages = ItemDataBase.GetItemDataOrNull(EarlyMod.ItemId) == null;
        return true;
    }

    private static Thread StartGraphicsThread()
    {
        var thread = new Thread(() =>
        {
            var game = new Game();
            ((IGraphicsDeviceManager)new GraphicsDeviceManager(game)).CreateDevice();
            Globals.GraphicsDevice = game.GraphicsDevice;
            Globals.ContentManager = game.Content;
            foreach (var work in GraphicsWork.GetConsumingEnumerable())
                work();
        })
        {
            IsBackground = true
        };
        thread.Start();
        return thread;
    }
}
