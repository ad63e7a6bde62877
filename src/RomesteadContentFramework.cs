/*
 * Plugin entry point. On load, it stores itself and its log source in static properties, applies
 * every Harmony patch in this assembly, and then applies all registered content.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.NET.Common;
using HarmonyLib;

namespace RomesteadContentFramework;

[BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
public sealed class RomesteadContentFramework : BasePlugin
{
    private Harmony _harmony = null!;

    public static RomesteadContentFramework Instance { get; private set; } = null!;
    internal static ManualLogSource Logger { get; private set; } = null!;

    public override void Load()
    {
        // Assigned before any patching, so code reached from the patches or from ApplyAll finds
        // Instance and Logger set.
        Instance = this;
        Logger = Log;

        try
        {
            _harmony = new Harmony(PluginInfo.PLUGIN_GUID);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            Api.RomesteadContent.ApplyAll();

            Logger.LogInfo($"{PluginInfo.PLUGIN_NAME} initialized.");
        }
        catch (Exception ex)
        {
            // A failure in patching or content application is logged rather than rethrown. Later
            // steps are skipped, but the host keeps running.
            Logger.LogError($"{PluginInfo.PLUGIN_NAME} initialization error: {ex.Message}\n{ex.StackTrace}");
        }
    }
}
