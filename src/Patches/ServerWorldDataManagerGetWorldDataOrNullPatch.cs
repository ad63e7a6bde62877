/*
 * When the server finds no world data for a map name, supplies the fallback world data the
 * framework holds for that name. A non-null result from the game is never replaced.
 */
using CandideServer.World;
using HarmonyLib;
using RomesteadContentFramework.Api;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(ServerWorldDataManager), nameof(ServerWorldDataManager.GetWorldDataOrNull))]
internal static class ServerWorldDataManagerGetWorldDataOrNullPatch
{
    private static void Postfix(string mapName, ref ServerWorldData? __result)
    {
        if (__result != null)
            return;

        if (RomesteadContent.TryGetFallbackServerWorldData(mapName, out var world))
            __result = world;
    }
}
