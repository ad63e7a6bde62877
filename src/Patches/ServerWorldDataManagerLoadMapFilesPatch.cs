/*
 * After the server loads its map files, marks the server maps as ready and then applies the maps
 * registered with the framework.
 */
using CandideServer.World;
using HarmonyLib;
using RomesteadContentFramework.Api;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(ServerWorldDataManager), nameof(ServerWorldDataManager.LoadMapFiles), new System.Type[] { })]
internal static class ServerWorldDataManagerLoadMapFilesPatch
{
    private static void Postfix()
    {
        RomesteadContent.MarkServerMapsReady();
        RomesteadContent.ApplyMaps();
    }
}
