/*
 * Lets the framework supply client worlds. Before the game loads a world by map name, a world the
 * framework can load becomes the result and the game's loader is skipped.
 */
using Candide.World;
using CandideCreator.Shared.Models;
using HarmonyLib;
using RomesteadContentFramework.Api;
using Shared.Models.MapCreator;
using Shared.Utility;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(WorldLoader), nameof(WorldLoader.LoadWorld))]
internal static class WorldLoaderPatch
{
    private static bool Prefix(string mapName, ref CandideCreator.Shared.Models.World __result)
    {
        if (RomesteadContent.TryLoadClientWorld(mapName, out CandideCreator.Shared.Models.World world))
        {
            __result = world;
            // A false return from a Harmony prefix skips the original LoadWorld. Returning true
            // lets the game load the map normally.
            return false;
        }

        return true;
    }
}
